/*
 * Code-behind for the add user window; the constructor only loads the XAML.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class AddUserView : Window
    {
        public AddUserView()
        {
            InitializeComponent();
        }
    }
}
