using System;
using System.Globalization;
using System.Windows.Data;

namespace RenviRio
{
    public class SignConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Both bindings must be present and of the right type, otherwise the result is "0.00".
            // An expense ("Расходы") shows as negative and any other type as positive, as the cash
            // page stores them.
            if (values[0] is decimal amount && values[1] is string type)
            {
                // The converter parameter, when given, is the numeric format. The default "F2"
                // uses the current thread culture, not the culture argument.
                return (type == "Расходы" ? -Math.Abs(amount) : Math.Abs(amount)).ToString(parameter?.ToString() ?? "F2");
            }
            return "0.00";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
