/*
 * Asks the update server for a manual-update notice when the window activates and shows its
 * message. The user can then open the download link or dismiss that message version. Activate
 * starts the GET and Deactivate disposes it. Its callbacks turn the checking indicator off and
 * then either close the window or show the update panel. Dismiss saves the message version in
 * App.Config so that HandleSuccess hides that notice and older ones later. Both actions clear
 * App.MainViewIsManualUpgradeAvailable.
 */
using System;
using ObnoTec.Framework;
using Newtonsoft.Json;
using ObnoTec.Common;
using System.Diagnostics;

namespace ObnoTec.ViewModels
{
    public class ManualUpdateViewModel: WindowViewModel
    {
        private string _updateMessage;
        private int? _updateMessageVersion;
        private bool _isCheckingForUpdatesVisible = false;
        private bool _isFreeUpdateVisible = false;
        private string _downloadUrl = null;
        private IDisposable request;

        /// <summary>
        /// Returns the URL from the server once HandleSuccess sets one, otherwise
        /// FrameworkApplication.Url. Activate uses FrameworkApplication.Url as the request base
        /// instead.
        /// </summary>
        public string MessageOrDefaultUrl
        {
            get
            {
                return _downloadUrl?? FrameworkApplication.Url;
            }
            set
            {
                // URLs that differ only in letter case count as equal and raise no change
                // notification.
                if (!(StringComparer.OrdinalIgnoreCase.Equals(_downloadUrl, value)))
                {
                    _downloadUrl = value;
                    NotifyChange(() => MessageOrDefaultUrl);
                }
            }
        }
        public string UpdateMessage
        {
            get
            {
                return _updateMessage;
            }
            set
            {
                if (!(StringComparer.CurrentCulture.Equals(_updateMessage, value)))
                {
                    _updateMessage = value;
                    NotifyChange(() => UpdateMessage);
                }
            }
        }

        public int? UpdateMessageVersion
        {
            get
            {
                return _updateMessageVersion;
            }
            set
            {
                // This is a nullable comparison: null equals only null, so setting null twice
                // raises no notification.
                if (!(_updateMessageVersion == value))
                {
                    _updateMessageVersion = value;
                    NotifyChange(() => UpdateMessageVersion);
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

        public ManualUpdateViewModel()
        {
            IsCheckingForUpdatesVisible = true;
        }

        public override void Activate()
        {
            // The endpoint name is appended directly, so the base URL must end with a path
            // separator.
            request = WebHelper.HttpGetAsync(FrameworkApplication.Url + "LatestVersionManual51x", HandleSuccess, HandleError);
        }

        public override void Deactivate()
        {
            request.Dispose();
        }

        public void DownloadUpdate()
        {
            Uri downloadUri;
            // Only an absolute http or https URI is passed to the shell. Any other value skips the
            // launch, but the window still closes and the flag is still cleared.
            if (Uri.TryCreate(MessageOrDefaultUrl, UriKind.Absolute, out downloadUri) &&
                (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps))
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = downloadUri.AbsoluteUri,
                    UseShellExecute = true
                };

                Process.Start(psi);
            }
            Close();
            App.MainViewIsManualUpgradeAvailable = false;
        }

        public void Dismiss()
        {
            // With no version, meaning no successful response yet, nothing is saved and the main
            // view's flag is left as it is.
            if (UpdateMessageVersion.HasValue)
            {
                App.Config.ManualUpdateDismissMessageVersion = UpdateMessageVersion.Value;
                App.Config.Save(FrameworkApplication.ConfigPath);
                App.MainViewIsManualUpgradeAvailable = false;
            }

            Close();
        }

        private void HandleSuccess(string result)
        {
            try
            {
                IsCheckingForUpdatesVisible = false;

                // A body that fails to deserialize, or that yields null, throws here or on the
                // next line. The catch then reports failure and closes.
                var info = JsonConvert.DeserializeObject<ManualUpdateInfo>(result);

                // Ignore outdated manual updates.
                if (info.MessageVersion <= App.Config.ManualUpdateDismissMessageVersion)
                {
                    // Example: with 3 saved as dismissed, a server MessageVersion of 3 closes as
                    // up to date, while 4 shows the message.
                    Close();
                    Show.Notice("UpToDate");
                    return;
                }

                UpdateMessage = info.Message;
                UpdateMessageVersion = info.MessageVersion;

                if (!String.IsNullOrEmpty(info.Url))
                {
                    // A null or empty Url from the server keeps the default base URL for
                    // DownloadUpdate.
                    MessageOrDefaultUrl = info.Url;
                }

                IsFreeUpdateVisible = true;
            }
            catch (Exception)
            {
                Show.Error("CheckForUpdatesFailed");
                Close();
            }
        }

        private void HandleError(Exception error)
        {
            IsCheckingForUpdatesVisible = false;
            Show.Error("CheckForUpdatesFailed");
            Close();
        }
    }
}
