/*
 * Binds a XAML property once to a public static field of Constants, named by Name and found by
 * reflection. A Brush target gets its value through ColorToSolidColorBrushConverter. Inside a
 * style Setter the binding is returned unresolved for the style to apply.
 */
using ObnoTec.Converters;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;

namespace ObnoTec
{
    public class ConstantExtension : MarkupExtension
    {
        private string _name;

        public ConstantExtension(string name)
        {
            _name = name;
        }

        [ConstructorArgument("Name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Name must match a public static field exactly, or constantInfo is null and the next
            // line throws.
            var constantInfo = typeof(Constants).GetField(Name);
            // A constant never changes, so OneTime is enough.
            var binding = new Binding() { Source = constantInfo.GetValue(null), Mode = BindingMode.OneTime };
            var provider = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
            if (provider.TargetProperty is DependencyProperty property && property.PropertyType == typeof(Brush))
                binding.Converter = new ColorToSolidColorBrushConverter();
            if (provider != null && provider.TargetObject is Setter)
                return binding;
            return binding.ProvideValue(serviceProvider);
        }
    }
}
