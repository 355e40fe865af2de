/*
 * Converts a System.Drawing.Icon into a WPF BitmapSource for binding, building the bitmap from the
 * icon's native handle over the whole icon at its own size. Any other value is logged as a trace
 * warning and converted to null. Converting back is not supported and throws.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Diagnostics;

namespace RENNETOR.Config
{
    public class IconToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not System.Drawing.Icon icon)
            {
                Trace.TraceWarning("Attempted to convert {0} instead of Icon object in IconToImageSourceConverter", value);
                return null;
            }
            return  Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
