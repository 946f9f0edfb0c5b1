/*
 * Code-behind for the legacy database migration window; the constructor only loads the XAML.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class DatabaseMigrationView : Window
    {
        public DatabaseMigrationView()
        {
            InitializeComponent();
        }
    }
}
