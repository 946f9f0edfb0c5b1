/*
 * Filters and sorts the patient grid through its CollectionViewSource. On load, a
 * PatientViewModelSorter built on a natural string comparer becomes the view's custom sort, and
 * the view model's FilterChanged event triggers a refresh. Typing in the search box also
 * refreshes, which reruns CollectionViewSource_Filter for every item. Header clicks update the
 * sorter and refresh the view instead of letting the DataGrid sort.
 */
using ObnoTec.Helpers;
using System.Windows.Input;
using ObnoTec.ViewModels;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObnoTec.Views
{
    public partial class PatientListView : UserControl
    {
        /// <summary>
        /// Null until Loaded runs, so Patients_Sorting ignores header clicks made before then.
        /// </summary>
        private PatientViewModelSorter _patientSorter;
        private readonly NaturalStringComparer _naturalComparer = new NaturalStringComparer();

        public PatientListView()
        {
            InitializeComponent();
            Loaded += PatientListView_Loaded;
            Unloaded += PatientListView_Unloaded;
        }

        private void PatientListView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is PatientListViewModel viewModel)
                viewModel.FilterChanged -= ViewModel_FilterChanged;
        }

        private void ViewModel_FilterChanged(object sender, EventArgs e)
        {
            RefreshFilter();
        }

        private void PatientListView_Loaded(object sender, RoutedEventArgs e)
        {
            _patientSorter = new PatientViewModelSorter(_naturalComparer);
            if (FindResource("patientsViewSource") is System.Windows.Data.CollectionViewSource cvs)
            {
                // CustomSort exists only on ListCollectionView, so the sorter is attached only
                // when the view is of that type.
                if (cvs.View is System.Windows.Data.ListCollectionView view)
                    view.CustomSort = _patientSorter;
            }

            // Subscribe to filter changes so we can re-run CollectionViewSource.Refresh.
            if (DataContext is PatientListViewModel viewModel)
            {
                viewModel.FilterChanged -= ViewModel_FilterChanged;
                viewModel.FilterChanged += ViewModel_FilterChanged;
            }
        }

        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            var item = e.Item as PatientViewModel;
            // The search text is trimmed and lowercased before it is passed to Matches.
            var searchText = Search.Text.Trim().ToLower();
            var viewModel = DataContext as PatientListViewModel;
            // Items that are not PatientViewModel instances are always rejected.
            bool matchesSearch = item != null && item.Matches(searchText);
            // Defaults to true, so the progress-report check narrows the list only when the view
            // model's flag is set.
            bool hasProgressReports = true;
            if (viewModel != null && viewModel.ShowOnlyWithProgressReports)
            {
                hasProgressReports = viewModel.HasProgressReports(item);
            }

            e.Accepted = matchesSearch && hasProgressReports;
        }

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshFilter();
        }

        private void RefreshFilter()
        {
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(patients.ItemsSource);
            view?.Refresh();
        }

        private void Patients_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            (DataContext as PatientListViewModel)?.ChoosePatient();
        }

        private void Patients_Sorting(object sender, DataGridSortingEventArgs e)
        {
            if (_patientSorter == null) return;

            // Unsorted becomes Ascending, Ascending becomes Descending, and Descending returns to
            // Ascending.
            var direction = e.Column.SortDirection;
            if (direction == null)
                direction = ListSortDirection.Ascending;
            else if (direction == ListSortDirection.Ascending)
                direction = ListSortDirection.Descending;
            else
                direction = ListSortDirection.Ascending;

            // A column without a sort member path falls back to PatientId.
            var sortDesc = new SortDescription(e.Column.SortMemberPath ?? "PatientId", direction.Value);
            _patientSorter.SetSortDirection(sortDesc);

            // The header arrow is set here because the DataGrid's own sorting is skipped.
            foreach (var column in patients.Columns)
                if (column != e.Column) column.SortDirection = null;
            e.Column.SortDirection = direction;

            var view = (FindResource("patientsViewSource") as System.Windows.Data.CollectionViewSource)?.View;
            if (view != null)
            {
                view.Refresh();
            }

            // Marking the event handled stops the DataGrid from applying its own sort, so the
            // order comes only from the custom sorter.
            e.Handled = true;
        }
    }
}
