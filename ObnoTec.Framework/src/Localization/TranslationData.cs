/*
 * Holds one translation key and exposes its current translation as Value, which is read again from
 * TranslationManager on every get.
 */
using System;
using System.Windows;

namespace ObnoTec.Localization {
    // a wrapper that fires a "value changed" property change event whenever the language changes
    public class TranslationData : NotifyPropertyChanged, IWeakEventListener, IDisposable {
        string _key;
        public object Value { get { return TranslationManager.Instance.Translate(_key); } }

        public TranslationData( string key ) {
            _key = key;
            // Registered through the weak event manager, so the manager's event does not keep this
            // object alive; only Dispose removes the registration explicitly.
            LanguageChangedEventManager.AddListener( TranslationManager.Instance, this );
        }

        ~TranslationData() {
            Dispose( false );
        }

        public void Dispose() {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        protected virtual void Dispose( bool disposing ) {
            if( disposing ) {
                LanguageChangedEventManager.RemoveListener( TranslationManager.Instance, this );
            }
        }

        #region IWeakEventListener Members

        public bool ReceiveWeakEvent( Type managerType, object sender, EventArgs e ) {
            // Only language change notices are handled here; returning false for any other manager
            // tells the weak event system that this listener did not handle it.
            if( managerType == typeof( LanguageChangedEventManager ) ) {
                NotifyChange(() => Value);

                // returning true indicates that the event is handled.
                return true;
            }
            else {
                return false;
            }
        }
        #endregion
    }
}
