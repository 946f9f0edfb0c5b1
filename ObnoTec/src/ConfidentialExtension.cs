/*
 * Supplies a XAML value that shows text masked while App.Options.IsConfidential is true. The value
 * is a MultiBinding with two inputs, the text and that flag, so the display updates when either
 * one changes. Converter masks the text with MaskText. Inside a style Setter the binding itself is
 * returned for the style to apply later; anywhere else it is resolved against the target at once.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace ObnoTec
{
    public class ConfidentialExtension : MarkupExtension
    {
        private object _key;

        public ConfidentialExtension()
        {
        }

        public ConfidentialExtension(object key)
        {
            _key = key;
        }

        [ConstructorArgument("key")]
        public object Key
        {
            get { return _key; }
            set { _key = value; }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var binding = CreateBinding(_key);
            // A Setter needs the unresolved binding as its value, so in that case it is returned
            // as is.
            if (serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget provider
                    && provider.TargetObject is Setter)
                return binding;
            return binding.ProvideValue(serviceProvider);
        }

        public static BindingBase CreateBinding(object key)
        {
            var multiBinding = new MultiBinding();
            multiBinding.Converter = new Converter();
            // A Binding key is used directly so the text can come from data; any other key is
            // wrapped in KeyHolder<object> and read through a property named Key.
            if (key is Binding keyBinding)
                multiBinding.Bindings.Add(keyBinding);
            else
                multiBinding.Bindings.Add(new Binding("Key") { Source = new KeyHolder<object>(key), Mode = BindingMode.OneWay });
            multiBinding.Bindings.Add(new Binding("IsConfidential") { Source = App.Options, Mode = BindingMode.OneWay });
            return multiBinding;
        }

        public static string MaskText(string text)
        {
            // The pattern matches each non-space character that follows another non-space, so only
            // the first letter of each word stays visible: "John Smith" becomes "J*** S****".
            return regex.Replace(text, "*");
        }

        private static readonly System.Text.RegularExpressions.Regex regex
            = new System.Text.RegularExpressions.Regex(@"(?<=\S)\S");

        public class Converter : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // The values arrive in the order they were added in CreateBinding: the text first,
                // then the flag.
                if (values.Length != 2)
                    return null;
                var value = values[0] as string ?? "";
                // A flag that is not a bool counts as false, so the text is shown unmasked.
                var isConfidential = values[1] is bool && (bool)values[1];
                if (isConfidential)
                    value = MaskText(value);
                return value;
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }
    }
}
