/*
 * Turns a byte array of encoded image data into a frozen BitmapImage for WPF bindings. Null, an
 * empty array, a value of any other type and data that cannot be decoded all give null. The
 * conversion is one way only.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace MellaLor.Converters
{
    public class ByteArrayToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is byte[] bytes && bytes.Length > 0)
            {
                try
                {
                    using (var ms = new MemoryStream(bytes))
                    {
                        var img = new BitmapImage();
                        img.BeginInit();
                        // OnLoad makes the bitmap read all its data during EndInit, so the
                        // MemoryStream can be disposed when the using block ends.
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.StreamSource = ms;
                        img.EndInit();
                        // Freezing makes the image read-only, so it can be used from threads other
                        // than the one that created it.
                        img.Freeze();
                        return img;
                    }
                }
                catch
                {
                    return null;
                }
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
