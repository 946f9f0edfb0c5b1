/*
 * Code-behind for the password recovery window; the constructor only loads the XAML.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class RecoverPasswordView : Window
    {
        public RecoverPasswordView()
        {
            InitializeComponent();
        }
    }
}
