using Renrilio.Torravo.WebCaptureInterfaces;

namespace Renrilio.Torravo.WebToolkit
{
	/// <summary>
	/// Provides the dialog shown exception
	/// </summary>
	internal class DialogShownException : ISISWebException
    {
        #region Fields

        /// <summary>
        /// Dialog information
        /// </summary>
        private DialogInformation _dialogInformation;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="dialogInformation">Dialog information</param>
        public DialogShownException(DialogInformation dialogInformation)
            : base(ISISWebErrorCode.DialogHasBeenShown)
        {
            // No null check here. A null value only fails when Message is read.
            _dialogInformation = dialogInformation;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Get dialg title information
        /// </summary>
        public override string Message
        {
            // The localized description is a format string, with the title as argument {0}. A
            // brace in the description that is not a valid placeholder makes string.Format throw.
            get { return string.Format(GetErrorDescription(ErrorCode), _dialogInformation.DialogTitle); }
        }

        #endregion
    }
}
