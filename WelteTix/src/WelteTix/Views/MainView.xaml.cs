/*
 * Code-behind for the main window: makes it the owner of the dialogs and fills the language menu,
 * whose choice goes to the view model (and from there into the Config).
 */
using System.Windows;
using ObnoTec;
using WelteTix.ViewModels;

namespace WelteTix.Views
{
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ObnoTec.Framework.Show.MainWindow = this;
            LanguageHelper.SetupLanguagesMenu(LanguageMenu, language => ((MainViewModel)DataContext).Language = language);
        }
    }
}
