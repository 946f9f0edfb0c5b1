/*
 * Value converter that passes the string form of any bound value through
 * TranslationManager.Translate, so bracketed keys and tags are handled there too; it converts one
 * way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ObnoTec.Localization {
    public class TranslationConverter : IValueConverter {
        public object Convert( object value, Type targetType, object parameter, CultureInfo culture ) {
            return value == null ? null : TranslationManager.Instance.Translate(value.ToString());
        }

        public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture ) {
            throw new NotSupportedException();
        }
    }
}
