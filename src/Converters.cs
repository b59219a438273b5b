/*
 * WPF value converters for bindings: a flag to a notification brush, a number to short text with a
 * thousands suffix, a boolean inversion, and an integer-to-boolean round trip.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using static Zaldevik.Classes.MyNotify;

namespace Zaldevik
{
    public class bool_NotificationColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            SolidColorBrush b = new SolidColorBrush();

            // A true value uses the colour named by the parameter, or red without one; false uses
            // the dark RGB 25, 35, 45.
            if (System.Convert.ToBoolean(value))
            {
                b.Color = parameter == null ? Colors.Red : (Color)ColorConverter.ConvertFromString(parameter.ToString());
            }
            else
            {
                b.Color = Color.FromRgb(25, 35, 45);
            }

            // Freezing makes the brush immutable, so it can be shared and used from any thread.
            b.Freeze();

            return b;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    public class int_Convert : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            decimal d = System.Convert.ToDecimal(value);

            string result;

            // Values above 1000 are divided by 1000 and suffixed with the StringValueS resource.
            // For example, 2345 becomes 2.3 plus the suffix, while exactly 1000 stays 1000.0. The
            // current culture's decimal separator is used.
            if (d > 1000)
            {

                result = $"{decimal.Round(d / 1000, 1).ToString("f1")} {Application.Current.MainWindow.FindResource("StringValueS")}";
            }
            else
            {
                result = decimal.Round(d, 1).ToString("f1");
            }

            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }

    [ValueConversion(typeof(bool), typeof(bool))]
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (targetType != typeof(bool))
                throw new InvalidOperationException("The target must be a boolean");

            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class IntToBoolean : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Zero converts to false and any other number to true; back, true gives 1 and false
            // gives 0.
            return System.Convert.ToBoolean(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToInt32(value);
        }
    }
}
