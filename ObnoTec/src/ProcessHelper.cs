/*
 * Wraps Process.Start to open the support site, the error log, files and folders, and to restart
 * the application.
 */
using Microsoft.Win32;
using ObnoTec.Communication;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace ObnoTec
{
    public static class ProcessHelper
    {
        public static void OpenOnlineSupport()
        {
            OpenSite(FrameworkApplication.SupportUrl);
        }

        public static void OpenSite(string url)
        {
            Process.Start(url);
        }

        /// <summary>
        /// Creates an empty log first so there is a file to open.
        /// </summary>
        public static void OpenErrorFile()
        {
            if (File.Exists(FrameworkApplication.ErrorLogPath) == false)
            {
                File.WriteAllText(FrameworkApplication.ErrorLogPath, "");
            }
            Process.Start(FrameworkApplication.ErrorLogPath);
        }

        /// <summary>
        /// Missing files are skipped and launch errors swallowed; the other methods let exceptions
        /// propagate.
        /// </summary>
        public static void OpenFile(string fileName)
        {
            try
            {
                if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
                {
                    Process.Start(fileName);
                }
            }
            catch
            {
            }
        }
        
	    public static void OpenDirectory(string path)
        {
            Process.Start(new ProcessStartInfo { FileName = path });
        }

        /// <summary>
        /// Releases the single-instance mutex before starting the new copy so it is not blocked,
        /// then waits a second before shutting this one down.
        /// </summary>
        public static void RestartApplication()
        {
            FrameworkApplication.IsRestarting = true;
            App.ReleaseSingleInstanceMutex();
            Process.Start(Application.ResourceAssembly.Location);
            Thread.Sleep(1000);
            Application.Current.Shutdown();
        }
    }
}
