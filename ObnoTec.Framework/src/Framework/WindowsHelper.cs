/*
 * Shows and closes one transparent, borderless 1×1 window placed at the screen's top-left corner
 * and kept out of the taskbar. The window is created when needed and reused until closed, and
 * both methods take the same lock.
 */
using System.Windows;
using System.Windows.Media;

namespace ObnoTec.Framework {
    public static class WindowsHelper {
        private static object bugWindowLocker = new object();
        private static Window bugWindow = null;

        public static void ShowBugWindow() {
            lock(bugWindowLocker) {
                if (bugWindow == null) {
                    bugWindow = new Window() {
                        AllowsTransparency = true,
                        Background = Brushes.Transparent,
                        WindowStyle = WindowStyle.None,
                        Top = 0,
                        Left = 0,
                        Width = 1,
                        Height = 1,
                        ShowInTaskbar = false
                    };
                }
                bugWindow.Show();
            }
        }

        public static void CloseBugWindow() {
            lock(bugWindowLocker) {
                if (bugWindow != null) {
                    bugWindow.Close();
                    bugWindow = null;
                }
            }
        }
    }
}
