/*
 * Bridges the translation manager's cultures to Language models and to a WPF menu. Languages are
 * matched by two-letter ISO code. Clicking an item in the menu built by SetupLanguagesMenu
 * switches the current culture and then runs an optional callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

using ObnoTec.Localization;
using ObnoTec.Models;

namespace ObnoTec
{
    public static class LanguageHelper
    {
        public static Language GetCurrentLanguage()
        {
            return new Language(TranslationManager.Instance.CurrentLanguage);
        }

        public static IEnumerable<Language> GetLanguages()
        {
            return TranslationManager.Instance.Languages.Select(c => new Language(c)).ToList();
        }

        public static void SetLanguage(string code)
        {
            // An unknown code leaves the language unchanged; SingleOrDefault throws if two
            // available cultures share the code, such as two regional English variants.
            var culture = TranslationManager.Instance.Languages.SingleOrDefault(c => c.TwoLetterISOLanguageName == code);
            if (culture != null)
            {
                TranslationManager.Instance.CurrentLanguage = culture;
            }
        }

        /// <summary>
        /// Setup languages menu and attach event handler
        /// </summary>
        /// <param name="root">MenuItem in which to add subitems</param>
        /// <param name="callback">Callback to call when item is clicked</param>
        public static void SetupLanguagesMenu(MenuItem root, Action<Language> callback = null)
        {
            var languages = LanguageHelper.GetLanguages();
            // Existing items are removed first, so calling this again rebuilds the menu instead of
            // duplicating it.
            root.Items.Clear();

            foreach (var c in languages)
            {
                var lang = c;

                var languageMenu = new MenuItem();
                // The Tag holds the two-letter code, the same key SetLanguage matches on.
                languageMenu.Tag = lang.Culture.TwoLetterISOLanguageName;
                languageMenu.Header = new TextBlock() { Text = c.NativeName };
                // Flag images come from a relative URI such as /Images/Flags/de.png, resolved
                // against the application's resources.
                languageMenu.Icon = new Image() { Source = new BitmapImage(new Uri(c.FlagPath, UriKind.Relative)) };
                languageMenu.Click += (s, ev) =>
                {
                    // Failures while switching or inside the callback are swallowed, so a click
                    // never raises.
                    try
                    {
                        TranslationManager.Instance.CurrentLanguage = lang.Culture;

                        if (callback != null)
                        {
                            callback(lang);
                        }
                    }
                    catch { }
                };
                root.Items.Add(languageMenu);
            }
        }

    }
}
