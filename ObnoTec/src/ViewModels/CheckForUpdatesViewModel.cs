/*
 * Runs two server checks at once on activation. The regular latest-version query fills the
 * changelog and may offer a download. The manual-update query only sets
 * App.MainViewIsManualUpgradeAvailable. Closing is coordinated by three ManualResetEventSlim
 * flags. A background task waits for all three and then closes the window on the UI thread. The
 * normal check's callbacks, the manual check's callbacks and SignalClose each set a different
 * flag, so the window closes only after both checks finish and a close has been requested.
 */
using ObnoTec.Framework;
using System;
using Newtonsoft.Json;
using ObnoTec.Common;
using System.Windows.Controls;
using ObnoTec.Localization;
using System.Threading;
using System.Threading.Tasks;

namespace ObnoTec.ViewModels
{
    // CheckForUpdatesViewModel queries the server for latest updates
    // to the program. If there's an update available, it's displayed
    // inside a popup message box. Otherwise, a confirmation is shown.
 
    public class CheckForUpdatesViewModel : WindowViewModel
    {
        private IDisposable latestVersionRequest, latestVersionManualRequest;
        private string _updateAvailable;
        private bool _isCheckingForUpdatesVisible = false;
        private bool _isFreeUpdateVisible = false;
        /// <summary>
        /// Set by HandleSuccess before the version comparison and passed to
        /// DownloadUpdateViewModel. It stays null until a parsable response arrives.
        /// </summary>
        private Version latestVersion;

        // These are the 3 flags that should be used to keep track of the current state of the View/ViewModel.
        // They should all be initialized inside Activate, and disposed of inside Deactivate.
        private ManualResetEventSlim _normalUpdateCheckFlag, _manualUpdateCheckFlag, _closeFlag;
        private CancellationTokenSource _closeCancellation;

        public RichTextBox Changelog { get; set; }
        public string UpdateAvailable
        {
            get
            {
                return _updateAvailable;
            }
            set
            {
                if (_updateAvailable != value)
                {
                    _updateAvailable = value;
                    NotifyChange(() => UpdateAvailable);
                }
            }
        }

        public bool IsCheckingForUpdatesVisible
        {
            get
            {
                return _isCheckingForUpdatesVisible;
            }
            set
            {
                if (_isCheckingForUpdatesVisible != value)
                {
                    _isCheckingForUpdatesVisible = value;
                    NotifyChange(() => IsCheckingForUpdatesVisible);
                }
            }
        }
        public bool IsFreeUpdateVisible
        {
            get
            {
                return _isFreeUpdateVisible;
            }
            set
            {
                if (_isFreeUpdateVisible != value)
                {
                    _isFreeUpdateVisible = value;
                    NotifyChange(() => IsFreeUpdateVisible);
                }
            }
        }

        public CheckForUpdatesViewModel()
        {
            IsCheckingForUpdatesVisible = true;
        }

        public override void Activate()
        {   
            _normalUpdateCheckFlag = new ManualResetEventSlim(false);
            _manualUpdateCheckFlag = new ManualResetEventSlim(false);
            _closeFlag = new ManualResetEventSlim(false);
            _closeCancellation = new CancellationTokenSource();
            var closeToken = _closeCancellation.Token;

            // The wait order does not matter, because a set event stays set. The three conditions
            // may be met in any order. While an available update is shown, only DownloadUpdate
            // sets the close flag.
            Task.Factory.StartNew(() =>
            {
                // Wait until the token have been set from all of the necessary threads.
                try
                {
                    _normalUpdateCheckFlag.Wait(closeToken);
                    _manualUpdateCheckFlag.Wait(closeToken);
                    _closeFlag.Wait(closeToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                // Close the View/ViewModel.
                Execute.OnUIThread(() =>
                {
                    Close();
                });
            });
            latestVersionRequest = WebHelper.HttpGetAsync(FrameworkApplication.Url + "LatestVersion51x", HandleSuccess, HandleError);

            // The dismissed version is reset to 0 and saved before the manual request. Any server
            // MessageVersion above 0 then marks a manual upgrade as available, including notices
            // that were dismissed earlier.
            App.Config.ManualUpdateDismissMessageVersion = 0;
            App.Config.Save(FrameworkApplication.ConfigPath);
            latestVersionManualRequest = WebHelper.HttpGetAsync(FrameworkApplication.Url + "LatestVersionManual51x", result =>
            {
                try
                {
                    var info = JsonConvert.DeserializeObject<ManualUpdateInfo>(result);
                    if (info.MessageVersion > App.Config.ManualUpdateDismissMessageVersion)
                    {
                        App.MainViewIsManualUpgradeAvailable = true;
                    }
                }
                catch { }
                finally
                {
                    // This signal is sent after both success and a parse failure, so the closing
                    // task does not stay blocked on this check.
                    SignalEndOfManualUpdateCheck();
                }
            }, _ =>
            {
                // A network failure also counts as the end of the manual check.
                SignalEndOfManualUpdateCheck();
            });
        }

        public override void Deactivate()
        {
            // Dispose of all HTTP requests...
            latestVersionRequest.Dispose();
            latestVersionManualRequest.Dispose();

            // Release the waiting task before the WaitHandles are disposed.
            _closeCancellation.Cancel();

            // Dispose of all WaitHandles to free the resources they are using...
            _normalUpdateCheckFlag.Dispose();
            _manualUpdateCheckFlag.Dispose();
            _closeFlag.Dispose();
        }

        public void DownloadUpdate()
        {
            // Start the process of closing the View/ViewModel.
            SignalClose();
            // The download window opens immediately. This window closes later, once both checks
            // have also signalled.
            Show.Window(new DownloadUpdateViewModel(latestVersion));
        }

        private void HandleSuccess(string result)
        {
            try
            {
                IsCheckingForUpdatesVisible = false;
                var info = JsonConvert.DeserializeObject<UpdateInfo>(result);
                // Version.Parse throws on a missing or malformed version string, which is handled
                // below as a failed check.
                latestVersion = Version.Parse(info.Version);

                // Version compares number by number, so a minor part of 10 ranks above 9. An equal
                // or older server version counts as up to date.
                if (latestVersion <= Version.Parse(FrameworkApplication.UpdatesVersion))
                {
                    // Start the process of closing the View/ViewModel.
                    SignalClose();
                    Show.Notice("UpToDate");
                }
                else
                {
                    // The localized format receives the installed version as argument 0 and the
                    // server version as argument 1.
                    UpdateAvailable = string.Format(Translate.String("UpdateAvailable"), FrameworkApplication.UpdatesVersion, latestVersion);
                    IsFreeUpdateVisible = true;
                }

                // This view model keeps changelog latest version even if there's no update available.
                if (Changelog != null)
                {
                    // Changelog is set by the view and can be null. This line is reached only when
                    // parsing and the version comparison succeeded.
                    Changelog.Document = DocumentHelper.CreateChangelogDocument(info.Changelog);
                }
            }
            catch (Exception)
            {
                Show.Error("CheckForUpdatesFailed");
                // Start the process of closing the View/ViewModel.
                SignalClose();
            }
            finally
            {
                // Signal to the server update checking thread that all relevant normal update checking is done.
                SignalEndOfNormalUpdateCheck();
            }
        }

        private void HandleError(Exception error)
        {
            IsCheckingForUpdatesVisible = false;
            // The error path sets both the normal-check flag and the close flag, so only the
            // manual check still holds the window open.
            Show.Error("CheckForUpdatesFailed");
            // Signal to the server update checking thread that all relevant normal update checking is done.
            SignalEndOfNormalUpdateCheck();
            // Start the process of closing the View/ViewModel.
            SignalClose();
        }

        private void SignalClose()
        {
            // Setting an event that is already set has no further effect.
            _closeFlag.Set();
        }
            
        private void SignalEndOfNormalUpdateCheck()
        {
            _normalUpdateCheckFlag.Set();
        }

        private void SignalEndOfManualUpdateCheck()
        {
            _manualUpdateCheckFlag.Set();
        }
    }
}
