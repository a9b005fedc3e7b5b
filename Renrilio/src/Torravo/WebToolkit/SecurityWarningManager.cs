/*
 * Decides whether to show a security warning dialog, shows it on the UI thread in a chosen culture
 * and stores the user's "disable warning" choice per application and user SID. Show reads that
 * stored choice first, and may return OK at once unless the WarnOption forces the dialog.
 * Otherwise GetSecurityWarningDialog supplies the dialog: either a DefaultSecurityWarning or a
 * type loaded from a company subfolder's secwarn.dll through LoadAssemblyWithLimitedPermissions.
 * Any failure while loading falls back to the default dialog.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;
using System.Threading;
using System.Windows.Forms;
using Renrilio.Torravo.SecurityWarning;
using Renrilio.Torravo.WebToolkit.Properties;

namespace Renrilio.Torravo.WebToolkit
{
	/// <summary>
	/// This class manages all functions related to Security Warning
	/// UI and its results.
	/// </summary>
	public class SecurityWarningManager
    {
        #region Fields
        /// <summary>
        /// File name looked up inside the company subfolder next to the executing assembly.
        /// </summary>
        private const string dllName = "secwarn.dll";
        /// <summary>
        /// Name passed to Type.GetInterface; a match must also be the same Type object as
        /// ISecurityWarning.
        /// </summary>
        private const string interfaceName = "ISecurityWarning";
        /// <summary>
        /// Key under which the user's "don't show again" choice is read and written.
        /// </summary>
        private const string DisableWarnSetting = "DisableWarnSetting";
        private TraceSource logger;
        private readonly string userSid;
        #endregion

        #region Constructor
        public SecurityWarningManager(string userSid, TraceSource logger)
        {
            this.logger = logger;
            this.userSid = userSid;

            // A null logger is replaced so that later tracing calls need no null checks.
            if (logger == null)
                this.logger = new TraceSource("SecurityWarningManager");
        }

        #endregion

        #region Public methods

        public DialogResult Show(string company, CultureInfo currentCulture, WarnOption warnDisableOption)
        {
            ISecurityWarning warn;

            string dontShowAgainStr = Settings.TryGetApplicationSetting(CCL.Instance.ApplicationLicense, CCL.Instance.ApplicationName, userSid, DisableWarnSetting);

            // A missing or unparsable stored value leaves dontShowAgain false, so the dialog is
            // shown.
            Boolean.TryParse(dontShowAgainStr, out bool dontShowAgain);

            var result = System.Windows.Forms.DialogResult.Cancel;

            // The stored choice is honoured only when the option is not one of the two EnforceShow
            // values; for example, EnforceShowNoDisableOption shows the dialog even if the user
            // disabled it.
            if (dontShowAgain && ((warnDisableOption != WarnOption.EnforceShowNoDisableOption) && (warnDisableOption != WarnOption.EnforceShowEnableDisableOption)))
            {
                result = System.Windows.Forms.DialogResult.OK;
            }
            else
            {
                warn = GetSecurityWarningDialog(company);
                var licensedScanners = string.Join("; ", CCL.Instance.GetLicensedScanners());
                var applicationName = CCL.Instance.ValidApplicationLicense ? CCL.Instance.ApplicationName : Resources.SecurityUIUnlicensedApplicationText;

                // fFirstUse is true for both EnableDisableOption variants and false for the
                // NoDisableOption variants.
                var fFirstUse = warnDisableOption == WarnOption.EnforceShowEnableDisableOption || warnDisableOption == WarnOption.EnableDisableOption;
                // The license is logged as "***" so that its value does not reach the trace
                // output.
                logger.TraceInformation("SecurityWarning.Initialize({0}, {1}, {2}, {3})", "***", applicationName, licensedScanners, fFirstUse);
                warn.Initialize(CCL.Instance.License, applicationName, licensedScanners, fFirstUse);
                result = System.Windows.Forms.DialogResult.Cancel;

                // Invoke blocks until the delegate has run, so result is assigned before the
                // setting is saved below.
                if (Common.GetTopMostWindow().InvokeRequired)
                {
                    Common.GetTopMostWindow().Invoke(new MethodInvoker(() =>
                                                                       {
                                                                           result = ShowLocalizedSecurityWarningDialog(warn, currentCulture);
                                                                       }));
                }
                else
                {
                    result = ShowLocalizedSecurityWarningDialog(warn, currentCulture);
                }

                // The dialog's DisableWarning value is saved whatever the dialog returned,
                // including Cancel.
                Settings.SetApplicationSetting(CCL.Instance.ApplicationLicense, CCL.Instance.ApplicationName, userSid, DisableWarnSetting, warn.DisableWarning.ToString());
            }

            return result;
        }

        private DialogResult ShowLocalizedSecurityWarningDialog(ISecurityWarning warningDialog, CultureInfo currentCulture)
        {
            // Both cultures are saved here and restored in the finally block, so the thread's
            // culture is unchanged even if Show throws.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentCulture = currentCulture;
            Thread.CurrentThread.CurrentUICulture = currentCulture;
            try
            {
                return warningDialog.Show(Common.GetTopMostWindow());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
            }
        }
        #endregion

        #region Private methods
        private Assembly LoadAssemblyWithLimitedPermissions(string cctPath, string assemblyPath)
        {
            FileIOPermission miniPerm = new FileIOPermission(PermissionState.None);
            miniPerm.AddPathList(FileIOPermissionAccess.AllAccess, cctPath);
            miniPerm.PermitOnly();

            // The permission holds only in this frame and only where code access security is
            // enforced (not under Mono); it does not limit the loaded code once it runs. The file
            // itself is kept inside cctPath.
            string fullPath = Path.GetFullPath(assemblyPath);
            // The trailing separator is required: without it a file under "C:\app2" would pass for
            // cctPath "C:\app". Because the comparison is ordinal, it is case-sensitive. A company
            // value whose path resolves outside cctPath, for example through "..", throws here.
            if (!fullPath.StartsWith(Path.GetFullPath(cctPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new SecurityException(string.Format("{0} is outside {1}", fullPath, cctPath));

            return Assembly.LoadFrom(fullPath);
        }

        private ISecurityWarning GetSecurityWarningDialog(string company)
        {
            // A null or empty company skips file loading entirely.
            if (String.IsNullOrEmpty(company))
                return new DefaultSecurityWarning();

            ISecurityWarning warningDialog;
            try
            {
                //load custom secwarn.dll
                var cctPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var directoryName = Path.Combine(cctPath, company);
                var dllPath = Path.Combine(directoryName, dllName);

                logger.TraceInformation("Load custom dialog from {0}", dllPath);

                Assembly asm = LoadAssemblyWithLimitedPermissions(cctPath, dllPath);

                var types = asm.GetTypes();
                // First throws when no type implements the interface; the catch below turns this
                // into the default dialog.
                var type = types.First(p =>
                                       {
                                           var intfType = p.GetInterface(interfaceName);
                                           if (intfType != null)
                                           {
                                               if (intfType == typeof(ISecurityWarning))
                                                   return true;
                                           }

                                           return false;
                                       });

                // CreateInstance needs a parameterless constructor; if it fails, or the cast
                // fails, the catch handles it the same way.
                warningDialog = (ISecurityWarning)Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                // The error is traced, and then the default dialog is used so that a warning is
                // still shown.
                logger.TraceEvent(TraceEventType.Error, 1, ex.ToString());
                warningDialog = new DefaultSecurityWarning();
            }

            return warningDialog;
        }
        #endregion
    }
}
