/*
 * Loads the thumbnail stored for an offline item, addressed by its numeric id, and decodes it into
 * a BitmapImage for binding; any failure yields no image.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace Elvelix.Utilities.Converters
{
    public class OfflineItemIdToBitmapConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                try
                {
                    // The value is unboxed as an int, so the id 42 reads "42/thumbnail.jpg"; a
                    // value of any other type throws and falls into the catch below.
                    var arr = ImageUtils.GetPictureByteArray(((int)value).ToString() + "/thumbnail.jpg");

                    System.IO.MemoryStream ms = new System.IO.MemoryStream(arr);
                    ms.Position = 0;
                    BitmapImage img = new BitmapImage();
                    img.SetSource(ms);
                    arr = null;

                    ms.Dispose();

                    return img;
                }
                catch
                {
                    // Missing bytes, a null array passed to MemoryStream, or an image that fails
                    // to decode all end here as null.
                    return null;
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
