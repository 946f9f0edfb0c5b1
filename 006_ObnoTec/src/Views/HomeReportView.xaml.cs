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

        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var model = DataContext as HomeReportViewModel;
            if (e.OriginalSource != tabs || model == null)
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
