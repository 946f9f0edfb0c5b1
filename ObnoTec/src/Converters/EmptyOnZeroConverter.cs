/*
 * Shows a number as text, and zero (or no value) as an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ObnoTec.Converters
{
    public class EmptyOnZeroConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || System.Convert.ToDouble(value, culture) == 0)
                return "";
            return string.Format(culture, (parameter as string) ?? "{0:0.#}", value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
