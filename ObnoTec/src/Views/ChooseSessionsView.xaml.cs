/*
 * Code-behind for the window that picks the device sessions of a device report.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class ChooseSessionsView : Window
    {
        public ChooseSessionsView()
        {
            InitializeComponent();
        }
    }
}
