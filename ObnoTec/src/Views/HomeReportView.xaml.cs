/*
 * Code-behind for the home (or device) report screen: year, month and day pickers, and one bar
 * sheet per tab, built for the tab's categories.
 */
using ObnoTec.Controls;
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObnoTec.Views
{
    public partial class HomeReportView : UserControl
    {
        public HomeReportView()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ShowSheet();
        }

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource == tabs)
            {
                ShowSheet();
            }
        }

        /// <summary>
        /// Puts into the selected tab a bar sheet of its categories, bound to the report's values
        /// and details; a double click on a day opens its session.
        /// </summary>
        private void ShowSheet()
        {
            var model = DataContext as HomeReportViewModel;
            if (model == null || tabs.SelectedIndex < 0)
            {
                return;
            }

            var categories = new[] { BarSheetCategories.Emg1EtsComplianceStim, BarSheetCategories.Emg1Emg2Compliance, BarSheetCategories.EtsStimCompliance2, BarSheetCategories.EtsStimCompliance4 };
            var sheet = new BarSheet(categories[tabs.SelectedIndex]) { DetailsCount = model.DaysCount };
            ((TabItem)tabs.SelectedItem).Content = sheet.CreateGrid(new Binding("DaysStart"), new Binding("SelectedMonth"), new Binding("SelectedDay"),
                detailsDoubleClickHandler: (s, a) => model.ChooseDay());
        }
    }
}
