/*
 * Code-behind for the window that picks one of a report day's sessions; the slider runs over the
 * session indices.
 */
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace ObnoTec.Views
{
    public partial class SelectReportSessionView : Window
    {
        public SelectReportSessionView()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SelectedSession.Maximum = (DataContext as SelectReportSessionViewModel).SessionCount - 1;
        }
    }
}
