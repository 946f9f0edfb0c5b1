/*
 * Serves translations from an in-memory table, falls back to the key itself for anything not
 * added, and reports English as its only language.
 */
using System.Collections.Generic;

namespace ObnoTec.Localization
{
    public class DictionaryTranslationProvider : ITranslationProvider
    {
        Dictionary<string, string> dictionary = new Dictionary<string, string>();

        public void AddTranslation(string key, string value)
        {
            // Dictionary.Add throws when the same key is added twice.
            dictionary.Add(key, value);
        }

        public object Translate(string key)
        {
            string translationValue;
            if (dictionary.TryGetValue(key, out translationValue))
            {
                return translationValue;
            }
            return key;
        }

        public IEnumerable<System.Globalization.CultureInfo> Languages
        {
            get { return new[] { new System.Globalization.CultureInfo("en") }; }
        }
    }
}
