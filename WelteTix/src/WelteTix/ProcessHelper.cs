/*
 * Restarts the application by launching its executable again, pausing one second, and then
 * shutting down the current instance.
 */
using System.Diagnostics;
using System.Windows;

namespace WelteTix
{
    public static class ProcessHelper
    {
        public static void RestartApplication()
        {
            Process.Start(Application.ResourceAssembly.Location);
            System.Threading.Thread.Sleep(1000);
            Application.Current.Shutdown();
        }
    }

}
