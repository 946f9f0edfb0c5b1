/*
 * Turns a Color into a SolidColorBrush for bindings that feed Brush properties.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ObnoTec.Converters
{
    public class ColorToSolidColorBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, or any value that is not a Color, yields null rather than a brush.
            return value is Color color ? new SolidColorBrush(color) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a SolidColorBrush gives its Color back; anything else, null included, yields
            // null.
            return (value as SolidColorBrush)?.Color;
        }
    }
}
