/*
 * Code-behind for the saved progress reports window; a double click displays the report.
 */
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace ObnoTec.Views
{
    public partial class SavedProgressReportsView : Window
    {
        public SavedProgressReportsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A double click on a row does what the view model's ChooseReport does for the selection.
        /// </summary>
        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as SavedProgressReportsViewModel)?.ChooseReport();
        }
    }
}
