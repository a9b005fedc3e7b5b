using System.Windows.Forms;

namespace Renrilio.Torravo.SecurityWarning
{
    /// <summary>
    /// A security warning dialog. A custom one is loaded from a company's secwarn.dll; it is found by
    /// this interface.
    /// </summary>
    public interface ISecurityWarning
    {
        /// <summary>
        /// Gives the dialog what it shows, before Show.
        /// </summary>
        /// <param name="license">License of the application</param>
        /// <param name="applicationName">Name of the application asking for the scanners</param>
        /// <param name="licensedScanners">Licensed scanner models, separated by "; "</param>
        /// <param name="firstUse">true if the user may turn the warning off</param>
        void Initialize(License license, string applicationName, string licensedScanners, bool firstUse);

        /// <summary>
        /// Shows the dialog modally; OK allows the access, Cancel denies it.
        /// </summary>
        /// <param name="owner">Owner window</param>
        DialogResult Show(IWin32Window owner);

        /// <summary>
        /// true if the user asked not to be warned again
        /// </summary>
        bool DisableWarning { get; }
    }
}
