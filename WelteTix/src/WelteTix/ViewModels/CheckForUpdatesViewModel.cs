/*
 * Asks the update server for the latest version when the dialog opens. An equal or older version
 * is reported as up to date and closes the dialog; a newer one is shown in it; a failure is
 * reported and closes it.
 */
using System;
using Newtonsoft.Json;
using ObnoTec;
using ObnoTec.Common;
using ObnoTec.Framework;
using ObnoTec.Localization;

namespace WelteTix.ViewModels
{
    public class CheckForUpdatesViewModel : WindowViewModel
    {
        /// <summary>
        /// Kept so Deactivate can dispose the request if the dialog closes before an answer
        /// arrives.
        /// </summary>
        private IDisposable request;
        private string _updateAvailable;

        public string UpdateAvailable
        {
            get { return _updateAvailable; }
            set
            {
                if (_updateAvailable != value)
                {
                    _updateAvailable = value;
                    NotifyChange(() => UpdateAvailable);
                }
            }
        }

        public override void Activate()
        {
            UpdateAvailable = Translate.String("CheckingForUpdates");
            // The path is appended to FrameworkApplication.Url with no separator, so Url needs its
            // trailing slash.
            request = WebHelper.HttpGetAsync(FrameworkApplication.Url + "LatestVersion51x", HandleSuccess, HandleError);
        }

        public override void Deactivate()
        {
            request?.Dispose();
        }

        private void HandleSuccess(string result)
        {
            // The body updates a bound property and shows dialogs, so it runs through
            // Execute.OnUIThread.
            Execute.OnUIThread(() =>
            {
                try
                {
                    var latestVersion = Version.Parse(JsonConvert.DeserializeObject<UpdateInfo>(result).Version);
                    // This is a System.Version comparison: a server "5.1.4" against UpdatesVersion
                    // "5.1.4" is equal and reports up to date, while "5.2.0" is greater and fills
                    // UpdateAvailable with both versions. A single-number string such as "5" fails
                    // to parse and goes to the catch.
                    if (latestVersion <= Version.Parse(FrameworkApplication.UpdatesVersion))
                    {
                        Show.Notice("UpToDate");
                        Close();
                    }
                    else
                    {
                        UpdateAvailable = string.Format(Translate.String("UpdateAvailable"), FrameworkApplication.UpdatesVersion, latestVersion);
                    }
                }
                catch (Exception)
                {
                    // Bad JSON or version text is reported the same way as a failed request; the
                    // exception argument is not read.
                    HandleError(null);
                }
            });
        }

        private void HandleError(Exception error)
        {
            Execute.OnUIThread(() =>
            {
                Show.Error("CheckForUpdatesFailed");
                Close();
            });
        }
    }
}
