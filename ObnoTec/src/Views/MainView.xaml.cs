/*
 * Code-behind for the main window: it opens maximised, stores itself in Show.MainWindow on load,
 * and fills the languages menu. Its menu handlers work through the MainViewModel held in
 * DataContext and through App.Options.
 */
using ObnoTec;
using ObnoTec.Framework;
using ObnoTec.Localization;
using ObnoTec.Models;
using ObnoTec.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObnoTec.Views
{
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
            this.WindowState = WindowState.Maximized;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Framework.Show.MainWindow = this;

            // The callback stores the chosen culture's two-letter code, such as "de" for German,
            // and saves it; the submenu handler compares item tags against this same value.
            LanguageHelper.SetupLanguagesMenu(languages, l =>
            {
                App.Options.Language = l.Culture.TwoLetterISOLanguageName;
                App.Options.SaveLanguage();
            });
        }

        private void languages_SubmenuOpened_1(object sender, RoutedEventArgs e)
        {
            var currentLanguage = App.Options.Language;
            // Every item in languages must be a MenuItem, because the foreach casts each one.
            foreach (MenuItem subitem in languages.Items)
            {
                // Bold if sumitem.Tag equals App.Options.Language
                subitem.FontWeight = subitem.Tag as string == currentLanguage
                    ? FontWeights.Bold
                    : FontWeights.Normal;
            }
        }

        private void StartGame(object sender, RoutedEventArgs e)
        {
            var model = DataContext as MainViewModel;
            var game = ((MenuItem)sender).Tag as Game;

            // Each Games item has its Tag bound to its Game, so a null Tag or a missing view model
            // skips the start.
            if (model != null && game != null)
            {
                model.StartGame(game);
            }
        }

        private void DisableUsbSerialDevices_Click(object sender, RoutedEventArgs e)
        {
            var model = DataContext as MainViewModel;
            model.DisableUsbSerialDevices = !model.DisableUsbSerialDevices;

            // The message text is chosen from the value after the toggle.
            var message = $"{Translate.String(model.DisableUsbSerialDevices ? "FiberOpticSupportHasBeenDisabled" : "FiberOpticSupportHasBeenEnabled")}. {Translate.String("PleaseRestartToApply")}.";

            MessageBox.Show(message, Translate.String("SettingsChanged"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
