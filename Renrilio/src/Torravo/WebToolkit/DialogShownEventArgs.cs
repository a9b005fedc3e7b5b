using System;

namespace Renrilio.Torravo.WebToolkit
{
	/// <summary>
	/// Provides information about a dialog is shown event
	/// </summary>
	public class DialogShownEventArgs : EventArgs
    {
        /// <summary>
        /// Initialize the instance
        /// </summary>
        public DialogShownEventArgs(DialogInformation dialogInformation)
        {
            // The value is stored as given with no null check, and the public setter lets handlers
            // replace it later.
            DialogInformation = dialogInformation;
        }

        /// <summary>
        /// Gets or sets the dialog information
        /// </summary>
        public DialogInformation DialogInformation { get; set; }
    }
}
