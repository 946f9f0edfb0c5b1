/*
 * Wraps a CultureInfo and exposes its two-letter code, its English and native names, and the flag
 * image path used by the language menu.
 */
using System.Globalization;
using System.Windows.Controls;

using ObnoTec.Localization;

namespace ObnoTec.Models
{
    public class Language
    {
        private CultureInfo culture;
        public CultureInfo Culture { get { return culture; } }
        public string Id { get { return culture.TwoLetterISOLanguageName; } }
        public string Name { get { return culture.EnglishName; } }
        public string NativeName { get { return culture.NativeName; } }
        /// <summary>
        /// Culture "de-DE" gives "/Images/Flags/de.png", so regional variants share one flag.
        /// </summary>
        public string FlagPath { get { return string.Format("/Images/Flags/{0}.png", culture.TwoLetterISOLanguageName); } }

        public Language(string name)
        {
            // Throws CultureNotFoundException for names .NET does not recognize.
            culture = new CultureInfo(name);
        }

        public Language(CultureInfo culture)
        {
            this.culture = culture;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
