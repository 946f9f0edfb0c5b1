/*
 * Downloads the installer for the current UI language and a database file for a given version,
 * then starts the installer elevated and shuts the application down. Activate maps each remote URL
 * to a local path in the installer folder, creates any missing folder and starts the asynchronous
 * download with three callbacks. Progress callbacks update the bound Progress and Bytes
 * properties. An error passes the exception to the application and closes the window, and success
 * runs msiexec on the stored MSI path. Cancel disposes the running download, so it relies on
 * Activate having run first.
 */
using ObnoTec.Framework;
using ObnoTec.Localization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace ObnoTec.ViewModels
{
    public class DownloadUpdateViewModel : WindowViewModel
    {
        private double _progress;
        private int _bytes;
        /// <summary>
        /// Two-letter code of the UI language, taken once at construction; it picks which
        /// language-specific installer is fetched.
        /// </summary>
        private string lang;
        /// <summary>
        /// Local path of the installer, set while Activate builds the download map and read later
        /// by HandleSuccess.
        /// </summary>
        private string msiPath;
        /// <summary>
        /// Handle returned by the download call; disposing it in Cancel is the only place this
        /// class stops a download.
        /// </summary>
        private IDisposable request;
        private Version version;

        public double Progress
        {
            get { return _progress; }
            set
            {
                if (_progress != value)
                {
                    _progress = value;
                    NotifyChange(() => Progress);
                }
            }
        }
        public int Bytes
        {
            get { return _bytes; }
            set
            {
                if (_bytes != value)
                {
                    _bytes = value;
                    NotifyChange(() => Bytes);
                }
            }
        }

        public DownloadUpdateViewModel(Version version)
        {
            this.version = version;
            this.lang = TranslationManager.Instance.CurrentLanguage.TwoLetterISOLanguageName;
        }
        public override void Activate()
        {
            // For example, an application named App with language en yields AppClient-en.msi.
            var fileName = $"{FrameworkApplication.Name}Client-{lang}.msi";
            // Keys are remote URLs and values are local target paths; the initializer also stores
            // the installer path in msiPath.
            var files = new Dictionary<string, string>
            {
                   { GetUrl(version, fileName), msiPath = GetPath(version, fileName) },
                   { GetUrl(version, "Database.db"), GetPath(version, "Database.db") }
            };
            // Ensure that the folder exists.
            foreach (string path in files.Values)
            {
                var folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
            }
            // Download files.
            request = WebHelper.HttpDownloadFilesAsync(files, HandleSuccess, HandleError, HandleProgress);
        }
        public override void Cancel()
        {
            request.Dispose();
            Close();
        }

        private void HandleSuccess()
        {
            // Ensure the MSI path is valid and exists
            if (string.IsNullOrEmpty(msiPath) || !File.Exists(msiPath))
            {
                App.LogWithLevel("Invalid or missing MSI path.", App.LogLevel.Error);
                Show.Error("Invalid or missing MSI path.");
                return;
            }
            // The runas verb with shell execute asks Windows for elevation, which is what can
            // raise the cancelled-UAC error caught below.
            var startInfo = new ProcessStartInfo
            {
                Verb = "runas",
                UseShellExecute = true,
                FileName = "msiexec.exe",
                Arguments = $"/i \"{msiPath}\""
            };
            try
            {
                Process.Start(startInfo);
                // The flag is set before Shutdown so it is already true while the application
                // shuts down.
                FrameworkApplication.IsRestarting = true;
                Application.Current.Shutdown();
            }
            catch (Win32Exception winEx)
            {
                // User cancelled the UAC prompt
                if (winEx.NativeErrorCode == 1223)
                {
                    App.LogWithLevel("User cancelled the UAC prompt.", App.LogLevel.Warning);
                    Show.Warning("User cancelled the UAC prompt.");
                }
                else
                {
                    App.LogWithLevel($"Win32Exception occurred: {winEx.Message}", App.LogLevel.Error);
                    Show.Error("Win32Exception occurred: {0}", winEx.Message);
                }
            }
            catch (Exception ex)
            {
                App.LogWithLevel($"Error starting MSI installation process: {ex.Message}", App.LogLevel.Error);
                Show.Error("Error starting MSI installation process: {0}", ex.Message);
            }
        }
        private void HandleError(Exception e)
        {
            FrameworkApplication.CurrentApp.HandleException(e);
            Close();
        }
        private void HandleProgress(double progress, int bytes)
        {
            Progress = progress;
            Bytes = bytes;
        }

        /// <summary>
        /// Builds the download URL from the application base URL: first host label, the fixed
        /// updates51x segment, v plus the version, then the escaped file name. Example: host a.b.c,
        /// path /app/, version 5.1.2 and file Database.db give /app/updates51x/a/v5.1.2/Database.db
        /// on that host.
        /// </summary>
        private string GetUrl(Version version, string fileName)
        {
            if (!Uri.TryCreate(FrameworkApplication.Url, UriKind.Absolute, out var baseUri))
                throw new InvalidOperationException($"Invalid base URL: {FrameworkApplication.Url}");
            var hostParts = baseUri.Host.Split('.');
            var hostName = hostParts[0];
            // Get base path without trailing slash
            var basePath = baseUri.AbsolutePath.TrimEnd('/');
            // Build the full URI path
            var fullParts = new[] { basePath.Trim('/'), "updates51x", hostName, $"v{version.ToString()}", Uri.EscapeDataString(fileName) };
            // Empty segments are dropped, so a base URL without a path gives /updates51x/... with
            // no double slash.
            var fullPath = "/" + string.Join("/", fullParts.Where(s => !string.IsNullOrEmpty(s)));
            return new Uri(baseUri, fullPath).ToString();
        }
        private string GetPath(Version version, string fileName)
        {
            // Every file goes directly into the installer folder under its own file name.
            return Path.Combine(FrameworkApplication.InstallerPath, fileName);
        }
    }
}
