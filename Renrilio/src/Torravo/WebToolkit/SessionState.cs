/*
 * Two session states: a session is either active or expired.
 */
namespace Renrilio.Torravo.WebToolkit
{
	public enum SessionState
	{
		Active,
		Expired
	}
}
