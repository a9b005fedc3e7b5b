namespace Renrilio.Torravo.WebCaptureInterfaces
{
	/// <summary>
	/// Defines error codes used by SISWeb classes and interfaces.
	/// </summary>
	public enum ISISWebErrorCode
	{
		/// <summary>
		/// Fatal Error number.
		/// </summary>
		UnknownError = -1,
		/// <summary>
		/// Invalid license error.
		/// </summary>
		InvalidLicenseError = -2 ,
		/// <summary>
		/// The Session is already open.
		/// </summary>
		SessionAlreadyOpenError = -3 ,
		/// <summary>
		/// Attempt to close session, which one has been invalidated.
		/// </summary>
		SessionInvalidError = -4 ,
		///<summary>
		///Attempt to perform operation to job, which one has been invalidated.
		/// </summary>
		JobInvalidError = -5 ,
		/// <summary>
		/// Specified tag does not exists. 
		/// </summary>
		TagNotFoundError = -6 ,
		/// <summary>
		/// The driver is not loaded yet.
		/// </summary>
		DriverNotLoadedError = -7 ,
		/// <summary>
		/// The value is not appropriate for tag. For example, the string value is set to integer tag ( Integer(0) = "Hello World"...)
		/// </summary>
		IncorrectTagTypeError = -8 ,
		/// <summary>
		/// Invalid choice number was set to ITag::setValue. 
		/// </summary>
		NoChoicesAvailableError = -9 ,
		/// <summary>
		/// An invalid command given after a scanning command, for example, trying to run ScanPage while scanning other pages.
		/// </summary>
		InvalidCommandWhenScanningError = -10 ,
		/// <summary>
		/// Image file name is NULL string or empty.
		/// </summary>
		InvalidFilenameError = -11 ,
		/// <summary>
		/// The scan was canceled by the user.
		/// </summary>
		ScanCancelError = -12 ,
		/// <summary>
		/// The session has timed out.
		/// </summary>
		SessionTimedOutError = -13 ,
		/// <summary>
		/// File type or image compression is not defined or supported.
		/// </summary>
		InvalidFileTypeOrCompressionError = -14 ,
		/// <summary>
		/// File is not found, it cannot be read.
		/// </summary>
		FileReadError = -15 ,
		/// <summary>
		/// Parameter is out of range.
		/// </summary>
		ParameterOutOfRangeError = -16 ,
		/// <summary>
		/// IJob::processPage is called while the scan is in progress, before the page has been completed.
		/// </summary>
		InvalidCommandWhenProcessingError = -17 ,
		/// <summary>
		/// Image metadata cannot be saved to the specified file.
		/// </summary>
		ImageMetadataCannotBeSavedError = -19 ,
		/// <summary>
		/// The token provided is invalid or expired.
		/// </summary>
		TokenInvalidError = -20 ,
		/// <summary>
		/// A paper got jammed in the scanner.
		/// </summary>
		PaperJamError = -21 ,
		/// <summary>
		/// Two or more sheets of paper were fed simultaneously.
		/// </summary>
		DoubleFeedError = -22 ,
		/// <summary>
		/// The scan area is empty.
		/// </summary>
		OutOfPaperError = -23,
		/// <summary>
		/// Attempt to open more than one session for a user.
		/// </summary>
		SeveralSessionsForOneUser = -24,
		/// <summary>
		/// TWAIN toolkit crashed or not installed.
		/// </summary>
		WebToolkitCrash = -25,
		/// <summary>
		/// User has denied the access to new session.
		/// </summary>
		UserDeniedAccess = -26,
		/// <summary>
		/// Numbers are part of the wire contract; -18 is never assigned, so the code after -17 is
		/// -19.
		/// </summary>
		InvalidLicenseScanRestriction = -27,
		/// <summary>
		/// Indicates that the TWAIN toolkit is in the inappropriate state for method.
		/// </summary>
		InvalidWebToolkitState = -28,
		/// <summary>
		/// Clients compare these integers directly, so existing values must never be renumbered or
		/// reused.
		/// </summary>
		NotSupportSinglePage = -29,
		/// <summary>
		/// New codes should continue the sequence downward from the lowest value in use.
		/// </summary>
		LicensedOnlyForSomeScanners = -30,
		/// <summary>
		/// Argument is invalid
		/// </summary>
		InvalidArgument = -31,
		/// <summary>
		/// File Type is not supported in given context.
		/// </summary>
		UnsupportedFileType = -32,
		/// <summary>
		/// Encoding is invalid or not supported.
		/// </summary>
		UnsupportedEncoding = -33,
		/// <summary>
		/// Leaving a member without a summary does not change its value or how it is serialized.
		/// </summary>
		AuthenticationRequired = -34,
		/// <summary>
		/// Attempt to run update when it has been disabled.
		/// </summary>
		AutoUpdateDisabled = -35,
		/// <summary>
		/// Method is not allowed without token specified.
		/// </summary>
		MethodIsNotAllowedRemotely = -36,
		/// <summary>
		/// Launcher does not allow setting use of thunk if previous setting dialog was closed with Cancel button.
		/// </summary>
		DialogHasBeenShown = -37,
	};
}
