/*
 * Maps an int to Visible when it is above zero and to Collapsed otherwise, for one-way WPF
 * bindings; converting back throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace RenviRio
{
    public class IntToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a boxed int, including null, falls to Collapsed, as do zero
            // and negative numbers.
            if (value is int intValue && intValue > 0)
                return Visibility.Visible;
            else
                return Visibility.Collapsed;   // или Visibility.Hidden, смотря какой нужен фон
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
