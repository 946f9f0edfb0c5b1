/*
 * Replaces the report grid's built-in column sorting with a sorter that is built on a natural
 * string comparer. The sorter is created when the window loads and is attached as the CustomSort
 * of the grid's ListCollectionView. Each header click then gives the sorter a new SortDescription,
 * updates the column's arrow and refreshes the view.
 */
namespace ObnoTec.Views
{
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using ObnoTec.Helpers;
    using ObnoTec.ViewModels;

    /// <summary>
    /// A view for filtering, deleting, and opening saved device reports.
    /// </summary>
    public partial class SavedDeviceReportsView : Window
    {
        /// <summary>Comparator for natural string comparison</summary>
        private readonly NaturalStringComparer _naturalComparer = new NaturalStringComparer();
        
        /// <summary>The report sorter instance</summary>
        private DeviceReportSorter _reportSorter;

        /// <summary>
        /// Initializes a new instance of the <see cref="SavedDeviceReportsView" /> class.
        /// </summary>
        public SavedDeviceReportsView()
        {
            // Creates the Reports grid and the buttons declared in XAML, which the handlers below
            // use.
            this.InitializeComponent();
            // The sorter is attached on Loaded rather than here, so until then _reportSorter stays
            // null and Reports_Sorting does nothing.
            this.Loaded += this.SavedDeviceReportsView_Loaded;
        }

        /// <summary>
        /// Handles the Loaded event of the view.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void SavedDeviceReportsView_Loaded(object sender, RoutedEventArgs e)
        {
            // Initialize the sorter with our custom comparer
            this._reportSorter = new DeviceReportSorter(this._naturalComparer);
            
            // Set the view's CustomSort to our sorter
            if (this.Reports.ItemsSource is ListCollectionView view)
            {
                // Setting CustomSort makes the view order items through the sorter's comparison
                // instead of through its SortDescriptions. If ItemsSource is not a
                // ListCollectionView at this point, no custom sort is attached.
                view.CustomSort = this._reportSorter;
            }
        }

        /// <summary>
        /// Handles the Sorting event of the Reports DataGrid.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="DataGridSortingEventArgs"/> instance containing the event data.</param>
        private void Reports_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as SavedDeviceReportsViewModel)?.ChooseReport();
        }

        private void Reports_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Null only before Loaded has run.
            if (this._reportSorter == null)
            {
                // Returning without setting Handled leaves the click to the DataGrid's default
                // sort.
                return;
            }

            // Toggle sort direction
            var newDirection = e.Column.SortDirection == ListSortDirection.Ascending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

            // Create sort description for the path that was clicked
            var sortDescription = new SortDescription(
                e.Column.SortMemberPath ?? "Patient.PatientId",
                newDirection);

            // Configure the sorter with the new sort direction
            this._reportSorter.SetSortDirection(sortDescription);

            // Update the column's sort direction indicator
            e.Column.SortDirection = newDirection;

            // Refresh the collection view to apply the new sort
            if (this.Reports.ItemsSource is ListCollectionView view)
            {
                // Refresh runs the sort again with the new direction. For example, a column with
                // no direction becomes Ascending on its first click, Descending on its second and
                // Ascending again on its third.
                view.Refresh();
            }

            // Mark the event as handled so the DataGrid doesn't do its own sorting
            e.Handled = true;
        }
    }
} 
