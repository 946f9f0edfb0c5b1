/*
 * Code-behind for the update check window: it gives its text box to the view model, which shows
 * the new version's changelog there.
 */
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace ObnoTec.Views
{
    public partial class CheckForUpdatesView : Window
    {
        public CheckForUpdatesView()
        {
            InitializeComponent();
        }

        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is CheckForUpdatesViewModel model)
            {
                model.Changelog = changelog;
            }
        }
    }
}
