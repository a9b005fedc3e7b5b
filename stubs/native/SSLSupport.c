/* Stand-in for the native SSLSupport.dll / SSLSupportz.dll: keeps no log and makes no certificate or SSL port binding (each such call reports failure), so the service serves HTTP only. */
#include <stdint.h>

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

void CreateSSLSupportLog(const uint16_t *fileName) { (void)fileName; }
void EndSSLSupportLog(void) { }
int CreateRootCertificate(const uint16_t *subjectName) { (void)subjectName; return -1; }
int CreateEndEntityCertificate(const uint16_t *subjectName, const uint16_t *issuerName, const uint16_t *hostName, const uint16_t *ipAddress)
{
	(void)subjectName; (void)issuerName; (void)hostName; (void)ipAddress;
	return -1;
}
int RegisterPort(uint16_t port, GUID appGuid, const uint8_t *sslHash, int32_t sslHashLength)
{
	(void)port; (void)appGuid; (void)sslHash; (void)sslHashLength;
	return -1;
}
int UnRegisterPort(uint16_t port) { (void)port; return -1; }
