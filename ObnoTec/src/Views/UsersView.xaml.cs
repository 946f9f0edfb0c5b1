/*
 * Code-behind for the users editor; the constructor only loads the XAML.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class UsersView : Window
    {
        public UsersView()
        {
            InitializeComponent();
        }
    }
}
