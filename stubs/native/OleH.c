/* Stand-in for the native licence check OleH.dll: no key is valid here, so Test refuses every key with E_INVALIDARG. */
#include <stdint.h>

int32_t Test(const char *key)
{
	(void)key;
	return (int32_t)0x80070057;
}
