/*
 * Turns an image file path from data binding into a BitmapImage by fetching the file's bytes
 * through ImageUtils.GetPictureByteArray and decoding them from an in-memory stream.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Elvelix.Utilities.Converters
{
    public class FileNameToBitmapConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                // A value that is not a string becomes null here and then fails the whitespace
                // check, so the converter returns null instead of throwing.
                string path = value as string;
                if (!string.IsNullOrWhiteSpace(path))
                {
                    var arr = ImageUtils.GetPictureByteArray(path);

                    // When no bytes come back, the converter returns null and the bound image
                    // stays empty.
                    if (arr != null)
                    {
                        System.IO.MemoryStream ms = new System.IO.MemoryStream(arr);
                        ms.Position = 0;
                        BitmapImage img = new BitmapImage();
                        img.SetSource(ms);
                        arr = null;

                        ms.Dispose();

                        return img;
                    }
                }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("The method or operation is not implemented.");
        }

    }
}
