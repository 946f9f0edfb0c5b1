/*
 * Central translation service: it resolves keys through an optional ITranslationProvider, expands
 * bracketed keys inside longer text, substitutes registered tags, and tracks the UI language.
 * Setting CurrentLanguage changes the thread's UI culture and raises LanguageChanged, which
 * LanguageChangedEventManager forwards to TranslationData objects so bound text refreshes. Without
 * a provider, every key translates to itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace ObnoTec.Localization {
    public class TranslationManager {
        public ITranslationProvider TranslationProvider { get; set; }
        /// <summary>
        /// Literal substrings replaced in every string result of Translate and TryTranslate, keyed
        /// by the text to find.
        /// </summary>
        private Dictionary<string, string> tags = new Dictionary<string, string>();
        public event EventHandler LanguageChanged = (a, b) => { }; // initialize to empty delegate to avoid null checks
        static TranslationManager _translationManager;

        public CultureInfo CurrentLanguage {
            get {
                return Thread.CurrentThread.CurrentUICulture;
            }
            set {
                // CultureInfo does not overload the equality operators, so this compares
                // references, and a new CultureInfo for the same language still raises the event;
                // only the calling thread's culture changes.
                if( value != Thread.CurrentThread.CurrentUICulture ) {
                    Thread.CurrentThread.CurrentUICulture = value;
                    OnLanguageChanged();
                }
            }
        }

        public IEnumerable<CultureInfo> Languages {
            get {
                return TranslationProvider != null ? TranslationProvider.Languages : Enumerable.Empty<CultureInfo>();
            }
        }

        public static TranslationManager Instance {
            get {
                // Created on first access and shared by all callers afterwards.
                if( _translationManager == null ) _translationManager = new TranslationManager();
                return _translationManager;
            }
        }

        public TranslationManager() {
        }

        public void AddTag( string key, string value ) {
            // Dictionary.Add throws ArgumentException if the same tag key is added twice.
            tags.Add( key, value );
        }

        public object Translate( string key ) {
            object translated = null;

            // Null, empty or whitespace keys skip lookup and yield null.
            if( !string.IsNullOrWhiteSpace( key ) ) {
                if( key.Contains( '[' ) ) {
                    // Each non-greedy [..] group is replaced by its own translation and the
                    // surrounding text stays, so "[Save] to [File]" becomes "X to Y", with X and Y
                    // the translations of Save and File. A lone '[' with no closing bracket
                    // matches nothing and leaves the text unchanged.
                    translated = Regex.Replace( key, @"\[(.+?)\]", ( m ) => TranslateOneKey( m.Groups[1].Value ).ToString() );
                }
                else {
                    translated = TranslateOneKey( key );
                }
            }

            return ParseTranslation( translated );
        }

        /// <summary>
        /// Unlike Translate, this looks up the whole key without bracket expansion and falls back
        /// to defaultValue instead of the key.
        /// </summary>
        public object TryTranslate( string key, string defaultValue ) {
            object result = defaultValue;

            if( TranslationProvider != null ) {
                object translated = TranslationProvider.Translate( key );
                if( translated != null ) {
                    result = translated;
                }
            }

            return ParseTranslation( result );
        }

        private object ParseTranslation( object translated ) {
            string translation = translated as string;
            // Non-string results such as resource objects pass through untouched; tags apply only
            // to text.
            if( translation == null ) return translated;

            foreach( var kvp in tags ) {
                // Tags are replaced one after another in dictionary order, so a value inserted by
                // one tag can be altered by a later tag's key.
                translation = translation.Replace( kvp.Key, kvp.Value );
            }

            return translation;
        }

        private object TranslateOneKey( string key ) {
            if( TranslationProvider != null ) {
                object translated = TranslationProvider.Translate( key );
                if( translated != null ) {
                    return translated;
                }
            }

            // A missing provider and a missing resource both yield the key itself.
            return key;
        }

        private void OnLanguageChanged() {
            LanguageChanged(this, EventArgs.Empty);
        }
    }
}
