/*
 * Code-behind for the session search screen; a double click reviews the session.
 */
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class SearchSessionsView : UserControl
    {
        public SearchSessionsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A double click on a row does what the view model's ChooseSession does for the selection.
        /// </summary>
        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as SearchSessionsViewModel)?.ChooseSession();
        }
    }
}
