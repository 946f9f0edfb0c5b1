/*
 * Supplies translations from a .resx resource set, together with a fixed list of offered
 * languages.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace ObnoTec.Localization {
    public class ResxTranslationProvider : ITranslationProvider {
        /// <summary>
        /// Offered languages as two-letter culture codes; Languages returns them in this order.
        /// </summary>
        private static string[] languages = new[] {
            "zh", // 0 Chinese
            "cs", // 1 Czech
            "da", // 2 Danish
            "de", // 3 German
            "en", // 4 English
            "es", // 5 Spanish
            "fr", // 6 French
            "hr", // 7 Croatian
            "it", // 8 Italian
            "nl", // 9 Dutch
            "pl", // 10 Polish
            "pt", // 11 Portuguese
            "fi", // 12 Finnish
            "sv", // 13 Swedish
            "sl" // 14 Slovenian
        };

        private readonly ResourceManager _resourceManager;
        
        // baseName is the resx base name
        // Assembly is the assembly that contains the resx
        public ResxTranslationProvider( string baseName, Assembly assembly ) {
            _resourceManager = new ResourceManager( baseName, assembly );
        }

        /// <summary>
        /// GetObject resolves the key for the current thread's UI culture and returns null when no
        /// resource has that name, which callers treat as untranslated.
        /// </summary>
        public object Translate( string key ) {
            // return null to let the default fallback behavior occur (returning the key)
            if( key == null ) return null;
            return _resourceManager.GetObject( key );
        }

        public IEnumerable<CultureInfo> Languages {
            // Builds new CultureInfo objects on every enumeration, so an unknown code would throw
            // CultureNotFoundException at that point.
            get { return languages.Select( x => new CultureInfo( x ) ); }
        }
    }
}
