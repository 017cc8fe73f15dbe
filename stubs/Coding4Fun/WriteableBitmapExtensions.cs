// Stand-in for Coding4Fun.Phone.Controls' WriteableBitmap.ToByteArray() extension: the bitmap's pixels as bytes.
using System;
using System.Windows.Media.Imaging;

namespace Coding4Fun.Phone.Controls
{
    public static class WriteableBitmapExtensions
    {
        /// <summary>The premultiplied ARGB pixels, four bytes each in memory order.</summary>
        public static byte[] ToByteArray(this WriteableBitmap bitmap)
        {
            int[] pixels = bitmap.Pixels;
            byte[] bytes = new byte[pixels.Length * 4];
            Buffer.BlockCopy(pixels, 0, bytes, 0, bytes.Length);
            return bytes;
        }
    }
}
