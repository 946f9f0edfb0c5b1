/*
 * Markup extension that turns a fixed key, a binding that yields a key, or the target element's
 * name into a binding on translated text that refreshes when the language changes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace ObnoTec.Localization {
    public class TranslateExtension : MarkupExtension {
        private object _key;

        public TranslateExtension() : base() {
        }

        public TranslateExtension( object key ) : this() {
            _key = key;
        }

        [ConstructorArgument( "key" )]
        public object Key {
            get { return _key; }
            set { _key = value; }
        }

        public override object ProvideValue( IServiceProvider serviceProvider ) {
            IProvideValueTarget provider = ( IProvideValueTarget ) serviceProvider.GetService( typeof( IProvideValueTarget ) );

            object key = _key;
            // With no key given, the target element's Name is used with trailing underscores
            // removed, so an element named Title_ looks up Title.
            if( key == null ) {
                object target = provider != null ? provider.TargetObject : null;
                if( target is FrameworkElement ) {
                    key = ( ( FrameworkElement ) target ).Name.TrimEnd('_');
                }
                else if( target is FrameworkContentElement ) {
                    key = ( ( FrameworkContentElement ) target ).Name.TrimEnd('_');
                }
                else {
                    throw new InvalidOperationException( "A key is required when the target has no Name." );
                }
            }

            BindingBase binding = CreateBinding(key);

            // handed to a setter => return the binding itself
            if (provider != null && provider.TargetObject is Setter)
                return binding;

            // handed to a target property => return the target of the binding
            return binding.ProvideValue(serviceProvider);
        }

        /// <summary>
        /// A Binding key becomes a MultiBinding whose second part is a TranslationData with a null
        /// key. Its Value is always null, but its change notice on a language switch makes the
        /// converter run again on the bound key. Any other key is turned into a string and bound
        /// directly.
        /// </summary>
        public static BindingBase CreateBinding( object key ) {
            if( key is Binding ) {
                return new MultiBinding() {
                    Converter = new Converter(),
                    Bindings = { key as Binding, new Binding( "Value" ) { Source = new TranslationData( null ), Mode = BindingMode.OneWay } }
                };
            }
            else {
                return new Binding( "Value" ) { Source = new TranslationData( key.ToString() ), Mode = BindingMode.OneWay };
            }
        }

        private class Converter : IMultiValueConverter {
            public object Convert( object[] values, Type targetType, object parameter, CultureInfo culture ) {
                // Returns null while the bound key has not produced a value yet.
                if( values.Length == 0 || values[0] == DependencyProperty.UnsetValue ) {
                    return null;
                }

                return Translate.String(values[0]);
            }

            public object[] ConvertBack( object value, Type[] targetTypes, object parameter, CultureInfo culture ) {
                throw new NotSupportedException();
            }
        }
    }
}
