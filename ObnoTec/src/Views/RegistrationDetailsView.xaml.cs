/*
 * Code-behind for the practice registration details window; the constructor only loads the XAML.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class RegistrationDetailsView : Window
    {
        public RegistrationDetailsView()
        {
            InitializeComponent();
        }
    }
}
