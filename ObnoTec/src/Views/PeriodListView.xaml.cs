/*
 * Code-behind for the period library; a double click picks the period.
 */
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace ObnoTec.Views
{
    public partial class PeriodListView : Window
    {
        public PeriodListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A double click on a row does what the view model's ChoosePeriod does for the selection.
        /// </summary>
        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as PeriodListViewModel)?.ChoosePeriod();
        }
    }
}
