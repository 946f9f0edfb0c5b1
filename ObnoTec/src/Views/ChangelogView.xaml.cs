/*
 * Code-behind for the changelog window: once loaded it hands its text box to the view model, which
 * fills it.
 */
using ObnoTec.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace ObnoTec.Views
{
    public partial class ChangelogView : Window
    {
        public ChangelogView()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (DataContext as ChangelogViewModel)?.Init(changelog);
        }
    }
}
