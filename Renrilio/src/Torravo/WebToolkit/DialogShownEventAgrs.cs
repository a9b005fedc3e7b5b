using System;

namespace Renrilio.Torravo.WebToolkit
{
	/// <summary>
	/// Provides information about a dialog is shown event
	/// </summary>
	public class DialogShownEventAgrs : EventArgs
    {
        /// <summary>
        /// Initialize the instance
        /// </summary>
        public DialogShownEventAgrs(DialogInformation dialogIformation)
        {
            DialogInformation = dialogIformation;
        }

        /// <summary>
        /// Gets or sets the dialog information
        /// </summary>
        public DialogInformation DialogInformation { get; set; }
    }
}
