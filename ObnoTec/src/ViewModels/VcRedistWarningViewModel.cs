/*
 * Presents the outcome of a Visual C++ runtime check and returns the user's choice as a bool: true
 * to go on starting, false to stop. Every displayed value is read from the check result passed in,
 * which may not be null.
 */
using System;
using ObnoTec.Framework;
using ObnoTec.Helpers;
using ObnoTec.Localization;

namespace ObnoTec.ViewModels
{
    /// <summary>
    /// ViewModel for VC++ Runtime warning when DLL loading fails.
    /// Allows user to download and install VC++ Runtime or continue anyway.
    /// </summary>
    public class VcRedistWarningViewModel : WindowViewModel<bool>
    {
        private readonly VcRedistCheckResult _checkResult;

        public bool IsInstalled
        {
            get { return _checkResult.Installed; }
        }

        public bool IsDllLoadable
        {
            get { return _checkResult.DllLoadable; }
        }

        public string InstalledVersionText
        {
            get
            {
                if (_checkResult.InstalledVersion != null)
                    return _checkResult.InstalledVersion.ToString();
                // Text shown when the check found no installed version.
                return TranslationManager.Instance.Translate("VcRedistNotInstalled") as string;
            }
        }

        public string StatusMessage
        {
            get
            {
                // A null Reason means the check had nothing to report; this fallback text is not
                // translated, unlike InstalledVersionText.
                return _checkResult.Reason ?? "VC++ Runtime check passed";
            }
        }

        public bool CanContinueAnyway
        {
            get { return false; } // Installation is mandatory
        }

        /// <summary>
        /// Initializes the ViewModel with VC++ Runtime check result.
        /// </summary>
        /// <param name="checkResult">Result of the VC++ Runtime check</param>
        public VcRedistWarningViewModel(VcRedistCheckResult checkResult)
        {
            if (checkResult == null)
                throw new ArgumentNullException("checkResult");

            _checkResult = checkResult;
        }

        /// <summary>
        /// Opens the Microsoft download of the VC++ Redistributable.
        /// </summary>
        public void DownloadAndInstall()
        {
            ProcessHelper.OpenSite("https://aka.ms/vs/17/release/vc_redist.x86.exe");
            // Result false, so the caller treats it the same as exiting while the user installs.
            Close(false); // Close dialog, user will download manually
        }

        /// <summary>
        /// Opens documentation link for VC++ Runtime installation help.
        /// </summary>
        public void DocumentationLink()
        {
            ProcessHelper.OpenSite(FrameworkApplication.SupportUrl + "en/27");
        }

        /// <summary>
        /// Closes dialog and continues application startup despite DLL load failure.
        /// </summary>
        public void ContinueAnyway()
        {
            // These methods set Result first and then call Close without a value, whereas
            // DownloadAndInstall passes its value to Close directly.
            base.Result = true;
            Close();
        }

        /// <summary>
        /// Closes application.
        /// </summary>
        public void ExitApplication()
        {
            base.Result = false;
            Close();
        }

        /// <summary>
        /// Handles Cancel button - exits application.
        /// </summary>
        public override void Cancel()
        {
            // Gives the same result as ExitApplication.
            base.Result = false;
            Close();
        }
    }
}
