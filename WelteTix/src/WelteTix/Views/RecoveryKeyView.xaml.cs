/*
 * Window code-behind whose constructor only loads its XAML layout.
 */
using System.Windows;

namespace WelteTix.Views
{
    public partial class RecoveryKeyView : Window
    {
        public RecoveryKeyView()
        {
            InitializeComponent();
        }
    }
}
