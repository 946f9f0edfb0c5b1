/*
 * Value converters that run a delegate: LambdaConverter wraps a one-argument Func for a Binding,
 * LambdaMultiConverter a Func over all the values of a MultiBinding. The delegate's parameter
 * types decide how the incoming values are converted.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace ObnoTec.Converters
{
    public class LambdaConverter<TFunc> : IValueConverter where TFunc : Delegate
    {
        private readonly TFunc func;

        public LambdaConverter(TFunc func)
        {
            this.func = func;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return LambdaMultiConverter<TFunc>.Invoke(func, new[] { value });
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class LambdaMultiConverter<TFunc> : IMultiValueConverter where TFunc : Delegate
    {
        private readonly TFunc func;

        public LambdaMultiConverter(TFunc func)
        {
            this.func = func;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            return Invoke(func, values);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A value that is unset or can't be converted to the parameter's type leaves the target
        /// unset.
        /// </summary>
        internal static object Invoke(Delegate func, object[] values)
        {
            var parameters = func.Method.GetParameters();
            try
            {
                var args = parameters.Select((p, i) => p.ParameterType.IsInstanceOfType(values[i]) ? values[i] : System.Convert.ChangeType(values[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
                return func.DynamicInvoke(args);
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
            {
                return DependencyProperty.UnsetValue;
            }
        }
    }
}
