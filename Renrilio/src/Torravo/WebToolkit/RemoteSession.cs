using Renrilio.Torravo.WebCaptureInterfaces;

namespace Renrilio.Torravo.WebToolkit
{
	/// <summary>
	/// Session for remote clients; scanner operations are not supported.
	/// </summary>
	class RemoteSession : Session
	{
		#region Constructor/initialization

		/// <summary>
		/// RemoteSession object
		/// </summary>
		/// <param name="locale">locale value of current client</param>
		public RemoteSession(string locale, uint idleTimeoutMinutes, bool testMode, string userSid)
			: base(locale, idleTimeoutMinutes, true, userSid, string.Empty, WarnOption.NoDisableOption, null)
		{

		}

		#endregion

		#region Methods

		/// <summary>
		/// Loads the scanner driver
		/// </summary>
		public override string LoadScanner(LoadScannerOption loadScannerOption)
		{
			// Remote clients cannot load a scanner driver. Callers get MethodIsNotAllowedRemotely
			// instead of a result.
			throw new ISISWebException(ISISWebErrorCode.MethodIsNotAllowedRemotely);
		}

		/// <summary>
		/// Showing the scanner UI is refused the same way for remote sessions.
		/// </summary>
		public override string ShowScannerUI()
		{
			throw new ISISWebException(ISISWebErrorCode.MethodIsNotAllowedRemotely);
		}
		#endregion
	}
}
