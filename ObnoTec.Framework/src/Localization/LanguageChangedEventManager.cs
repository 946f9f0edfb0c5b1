/*
 * Lets listeners receive a TranslationManager's LanguageChanged event through WPF's weak event
 * mechanism, so the manager holds no strong reference to them. AddListener and RemoveListener go
 * through one shared instance. The base class calls StartListening and StopListening to attach or
 * detach the real handler, and OnLanguageChanged hands each raise to DeliverEvent, which calls
 * every live listener's ReceiveWeakEvent.
 */
using System;
using System.Windows;

namespace ObnoTec.Localization {
    /// <summary>
    /// Helper class for weak relation of Language Changed events
    /// </summary>
    public class LanguageChangedEventManager : WeakEventManager {
        /// <summary>
        /// Looks up the instance registered for this manager type, and creates and registers one on
        /// first use, so every later call reuses it.
        /// </summary>
        private static LanguageChangedEventManager CurrentManager {
            get {
                Type manager_type = typeof( LanguageChangedEventManager );
                LanguageChangedEventManager manager = ( LanguageChangedEventManager )GetCurrentManager( manager_type );

                if( manager == null ) {
                    manager = new LanguageChangedEventManager();
                    SetCurrentManager( manager_type, manager );
                }

                return manager;
            }
        }

        public static void AddListener( TranslationManager source, IWeakEventListener listener ) {
            CurrentManager.ProtectedAddListener( source, listener );
        }

        public static void RemoveListener( TranslationManager source, IWeakEventListener listener ) {
            CurrentManager.ProtectedRemoveListener( source, listener );
        }

        private void OnLanguageChanged( object sender, EventArgs e ) {
            DeliverEvent( sender, e );
        }

        /// <summary>
        /// The base class calls this when a source gains its first listener; the cast means every
        /// source must be a TranslationManager.
        /// </summary>
        protected override void StartListening( object source ) {
            ( ( TranslationManager )source ).LanguageChanged += OnLanguageChanged;
        }

        protected override void StopListening( object source ) {
            ( ( TranslationManager )source ).LanguageChanged -= OnLanguageChanged;
        }
    }
}
