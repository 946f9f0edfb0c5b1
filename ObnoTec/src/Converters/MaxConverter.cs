/*
 * Returns the largest number found in the bound values, each of which may be a number or a list
 * of numbers; with no number at all the target is left unset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace ObnoTec.Converters
{
    public class MaxConverter : IMultiValueConverter
    {
        public virtual object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var numbers = values.SelectMany(v => v is IEnumerable<double> list ? list : v is double d ? new[] { d } : Enumerable.Empty<double>()).ToList();
            if (numbers.Count == 0)
                return DependencyProperty.UnsetValue;
            return numbers.Max();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
