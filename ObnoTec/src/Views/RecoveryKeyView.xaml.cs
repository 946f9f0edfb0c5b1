/*
 * Code-behind for the master key recovery file window: back up or restore, as the mode shows.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class RecoveryKeyView : Window
    {
        public RecoveryKeyView()
        {
            InitializeComponent();
        }
    }
}
