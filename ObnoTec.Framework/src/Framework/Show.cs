/*
 * Static entry point that view models use to navigate and to talk to the user: switching screens
 * through Shell, opening modal windows bound to their view models, file, folder and print dialogs,
 * and translated message boxes. MainWindow and Shell must be set before the methods that use them
 * are called. Message text is looked up by key, formatted with the given arguments, and shown with
 * a caption chosen for each kind of message.
 */
using System;
using System.Windows;
using Microsoft.Win32;

namespace ObnoTec.Framework {
    public static class Show {
        public static Window MainWindow { get; set; }
        public static IShell Shell { get; set; }

        // Screen and Window
        public static void Screen( IScreen screen, bool forceClose = false ) {
            // forceClose becomes ignoreCanClose, so true switches screens even if the current
            // screen refuses to close.
            Shell.OpenScreen( screen, forceClose );
        }

        public static void Window( IWindow window ) {
            if( window == null ) {
                return;
            }

            // The view model is activated before its view is located and bound.
            window.Activate();

            var view = ViewLocator.Locate( window ) as Window;
            ViewModelBinder.Bind( window as ViewModel, view );
            // Closing is cancelled while CanClose returns false; otherwise the view model is
            // deactivated as the window closes.
            view.Closing += (s, e) => {
                if( window.CanClose() == false ) {
                    e.Cancel = true;
                }
                else {
                    window.Deactivate();
                }
            };
            // The window is owned by the main window and shown modally, so this call returns only
            // after it has closed.
            view.Owner = MainWindow;

            view.ShowDialog();
        }

        public static T Window<T>( IWindow<T> window ) {
            if( window == null ) {
                return default( T );
            }

            Show.Window( (IWindow)window );
            // Result is read after the modal window closes; a null window gives default(T) without
            // showing anything.
            return window.Result;
        }

        public static string SaveFileDialog(string fileName = "", string ext = "", string filter = "") {
            SaveFileDialog dlg = new SaveFileDialog();
            string desktopFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);

            dlg.FileName = fileName;
            dlg.AddExtension = true;
            dlg.DefaultExt = ext;
            dlg.Filter = filter;
            // The dialog starts on the user's desktop.
            dlg.InitialDirectory = desktopFolder;

            Nullable<bool> result = dlg.ShowDialog();

            if(result == true)
            {
                var path = dlg.FileName;
                // Adds the extension when the chosen name lacks it, so "report" with ".jpg"
                // becomes "report.jpg"; with an empty ext every path already ends with it and is
                // left as is.
                path = path.EndsWith(ext) ? path : path + ext;
                return path;
            }

            return null;
        }

        public static string OpenFileDialog(string initialDirectory = null, string filter = "") {
            string desktopFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            // A null initialDirectory starts on the desktop; a cancelled dialog returns null.
            var openFileDialog = new OpenFileDialog() {
                InitialDirectory = initialDirectory ?? desktopFolder,
                Filter = filter
            };
            var result = openFileDialog.ShowDialog();
            return result == true ? openFileDialog.FileName : null;
        }

        public static string OpenFolderDialog(string initialDirectory = null) {
            var desktopFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
            // Uses the Windows Forms folder browser; only OK returns the selected path.
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog() {
                SelectedPath = initialDirectory ?? desktopFolder,
                ShowNewFolderButton = true,
            };
            var result = folderDialog.ShowDialog();
            return result == System.Windows.Forms.DialogResult.OK ? folderDialog.SelectedPath : null;
        }
        
        public static void PrintDialog(System.Windows.Documents.DocumentPaginator document) {
            // All pages are selected by default, though the user may enter a page range; the job
            // is sent with an empty name.
            var dialog = new System.Windows.Controls.PrintDialog() {
                PageRangeSelection = System.Windows.Controls.PageRangeSelection.AllPages,
                UserPageRangeEnabled = true
            };
            bool? result = dialog.ShowDialog();
            if(result==true) {
                dialog.PrintDocument(document, "");
            }
        }

        public static void Close(IWindow window) {
            // If the view carries the Closing handler attached in Window, CanClose can still
            // cancel this close.
            Window view = (window as ViewModel).boundView as Window;
            if(view!=null) {
                view.Close();
            }
        }

        // A two-button question box: Are you sure you want to close without saving? Yes/No
        public static bool Confirmation( string textKey, params object[] args ) {
            // The caption key is the text key plus "Caption"; Yes maps to true and any other
            // result to false.
            var result = MessageBox( textKey, textKey + "Caption", MessageBoxButton.YesNo, MessageBoxImage.Question, args );
            return result == MessageBoxResult.Yes;
        }

        // Warnings are hard failures. User is instructed to retry - there is no automated retry mechanism. Also nothing bad happened. (e.g. could not open the requested file)
        public static void Warning( string textKey, params object[] args ) {
            // Warnings and errors share the "Error" caption key and differ only in their icon.
            MessageBox( textKey, "Error", MessageBoxButton.OK, MessageBoxImage.Exclamation, args );
        }

        // Unexpected errors are programming mistakes that indicate something bad happened. (bug found)
        public static void Error( string textKey, params object[] args ) {
            MessageBox( textKey, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, args );
        }

        // Notices are things that users may want to know about, e.g. the program is fetching something in the background.
        public static void Notice( string textKey, params object[] args ) {
            MessageBox( textKey, textKey + "Caption", MessageBoxButton.OK, MessageBoxImage.Asterisk, args );
        }

        private static MessageBoxResult MessageBox( string textKey, string captionKey, MessageBoxButton buttons, MessageBoxImage icon, params object[] args ) {
            // Text and caption are both formatted with the same arguments after translation, and
            // the formatted text is passed along when translating the caption key.
            string text = SafeFormat( Localization.Translate.String( textKey ), args );
            string caption = SafeFormat( Localization.Translate.String( captionKey, text ), args );
            
            // Strip carriage returns and tabs, turn newlines into spaces
            caption = caption.Replace( "\r", "" ).Replace( "\t", "" ).Replace( "\n", " " );
            
            return System.Windows.MessageBox.Show( text, caption, buttons, icon );
        }

        // Necessary because string.Format throws exceptions when passing too many args
        private static string SafeFormat( string format, object[] args ) {
            try {
                // A format that refers to more arguments than were given throws FormatException,
                // so "{0} of {1}" with one argument is shown unformatted.
                return string.Format( format, args );
            }
            catch {
                return format;
            }
        }
    }
}
