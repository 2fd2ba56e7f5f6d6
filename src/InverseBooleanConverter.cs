/*
 * Binding converter that negates boolean values in both directions and passes every other value
 * through unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace RenviRio
{
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b) return !b;
            // Non-bool values, including null, pass through untouched.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool b) return !b;
            return value;
        }
    }
}
