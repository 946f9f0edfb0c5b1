/*
 * Code-behind for the configuration window: database place (local folder or remote server),
 * language and restore; it lists the languages on load.
 */
using ObnoTec.Localization;
using System.Windows;

namespace ObnoTec.Views
{
    public partial class ConfigView : Window
    {
        public ConfigView()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The view model's Language is one of these instances only if it was taken from the
            // same list, so the current one is matched by its two-letter id.
            var model = DataContext as ViewModels.ConfigViewModel;
            var list = System.Linq.Enumerable.ToList(LanguageHelper.GetLanguages());
            languages.ItemsSource = list;
            if (model?.Language != null)
            {
                model.Language = list.Find(x => x.Id == model.Language.Id) ?? model.Language;
            }
        }
    }
}
