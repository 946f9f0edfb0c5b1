/*
 * Binds a XAML property to a path on App.Options, one-way unless Mode says otherwise. Brush
 * targets get ColorToSolidColorBrushConverter, and Visibility targets get
 * BooleanToVisibilityConverter. Inside a style Setter the binding is returned unresolved for the
 * style to apply.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using ObnoTec.Converters;
using System.Windows.Media;

namespace ObnoTec
{
    public class OptionExtension : MarkupExtension
    {
        public OptionExtension()
        {
        }

        public OptionExtension(string path)
        {
            Path = path;
        }

        [ConstructorArgument("Path")]
        public string Path { get; set; }

        public BindingMode? Mode { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var binding = new Binding(Path) { Source = App.Options };
            // Mode must be set to TwoWay for the control to write the option back.
            binding.Mode = Mode ?? BindingMode.OneWay;
            var provider = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
            if (provider.TargetProperty is DependencyProperty property)
            {
                if (property.PropertyType == typeof(Brush))
                    binding.Converter = new ColorToSolidColorBrushConverter();
                else if (property.PropertyType == typeof(Visibility))
                    binding.Converter = new BooleanToVisibilityConverter();
            }            
            if (provider != null && provider.TargetObject is Setter)
                return binding;
            return binding.ProvideValue(serviceProvider);
        }
    }
}
