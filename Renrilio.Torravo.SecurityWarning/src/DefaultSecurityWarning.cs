using System.Windows.Forms;

namespace Renrilio.Torravo.SecurityWarning
{
    /// <summary>
    /// The security warning used when no company dialog is given: shows the SecurityForm.
    /// </summary>
    public class DefaultSecurityWarning : ISecurityWarning
    {
        #region Private Fields

        string applicationName;

        string licensedScanners;

        bool warnDisableOption;

        #endregion

        #region Properties

        /// <summary>
        /// true if the user confirmed turning the warning off in the last Show
        /// </summary>
        public bool DisableWarning { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Stores what the form shows. The license is not shown by this dialog.
        /// </summary>
        public void Initialize(License license, string applicationName, string licensedScanners, bool firstUse)
        {
            this.applicationName = applicationName;
            this.licensedScanners = licensedScanners;
            this.warnDisableOption = firstUse;
        }

        /// <summary>
        /// Shows the SecurityForm modally over the owner.
        /// </summary>
        public DialogResult Show(IWin32Window owner)
        {
            using (SecurityForm form = new SecurityForm(applicationName, licensedScanners, warnDisableOption))
            {
                DialogResult result = form.ShowDialog(owner);
                DisableWarning = form.DisableSecurityWarning;
                return result;
            }
        }

        #endregion
    }
}
