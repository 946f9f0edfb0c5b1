/*
 * A one-way binding to a TranslationData's Value, chosen by Key.
 */
using System.Windows.Data;

namespace ObnoTec.Localization {
    public class TranslateBinding : Binding {
        private string _key;

        public string Key {
            get { return _key; }
            // Only a changed key replaces Source, so assigning the same key twice keeps the
            // existing TranslationData.
            set {
                if( _key != value ) {
                    _key = value;
                    Source = new TranslationData( _key );
                }
            }
        }

        public TranslateBinding() : base( "Value" ) {
            Mode = BindingMode.OneWay;
        }
    }
}
