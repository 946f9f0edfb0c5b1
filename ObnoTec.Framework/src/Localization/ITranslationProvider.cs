/*
 * A source of translated values by key, and the languages it has.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ObnoTec.Localization {
    public interface ITranslationProvider {
        object Translate( string key );
        IEnumerable<CultureInfo> Languages { get; }
    }
}
