/*
 * Code-behind for the password check window: it loads the layout and puts keyboard focus in the
 * password box.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    /// <summary>
    /// Interaction logic for CheckPasswordView.xaml
    /// </summary>
    public partial class CheckPasswordView : Window
    {
        public CheckPasswordView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// This runs on Loaded, once the PasswordBox is in the shown window, so the user can type
        /// the password straight away.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Password.Focus();
        }
    }
}
