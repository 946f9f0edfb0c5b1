/*
 * Code-behind for the update download window: a progress bar and the byte count.
 */
using System.Windows;

namespace ObnoTec.Views
{
    public partial class DownloadUpdateView : Window
    {
        public DownloadUpdateView()
        {
            InitializeComponent();
        }
    }
}
