/*
 * Code-behind for the device sessions download window: a progress bar that follows the view model.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class DownloadSessionsView : Window
    {
        public DownloadSessionsView()
        {
            InitializeComponent();
        }
    }
}
