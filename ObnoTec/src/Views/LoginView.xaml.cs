/*
 * Code-behind for the login window; it loads the layout and, on Loaded, focuses the Login box so
 * the user can type at once.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : Window
    {
        public LoginView()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Login.Focus();
        }
    }
}
