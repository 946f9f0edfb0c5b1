/*
 * Code-behind for the home report download window: a progress bar that follows the view model.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class DownloadHomeReportView : Window
    {
        public DownloadHomeReportView()
        {
            InitializeComponent();
        }
    }
}
