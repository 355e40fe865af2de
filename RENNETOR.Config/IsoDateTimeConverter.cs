/*
 * Formats a bound DateTime with the round-trip "O" format, which keeps fractional seconds and an
 * offset or Z according to its Kind. Converting back returns UnsetValue, so the source property is
 * never updated.
 */
using System.Globalization;
using System.Windows.Data;

namespace RENNETOR.Config
{
    [ValueConversion(typeof(DateTime), typeof(string))]
    public class IsoDateTimeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var dateTime = (DateTime)value;
            return dateTime.ToString("O");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Windows.DependencyProperty.UnsetValue;
        }
    }
}
