// Stand-in for Silverlight's WriteableBitmap and the phone's System.Windows.Media.Imaging.Extensions (SaveJpeg, LoadJpeg):
// real pixels (premultiplied ARGB ints, as Silverlight keeps them), decoded and JPEG-encoded through SixLabors.ImageSharp.
// Nothing is drawn here: rendering an element fills its area with its solid background colour (transparent when it has none).
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Border = System.Windows.Controls.Border;
using Control = System.Windows.Controls.Control;
using Panel = System.Windows.Controls.Panel;

namespace System.Windows.Media.Imaging
{
    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
            PixelWidth = pixelWidth;
            PixelHeight = pixelHeight;
            Pixels = new int[pixelWidth * pixelHeight];
        }

        /// <summary>A copy of the source's pixels (decoded from the image it was set from).</summary>
        public WriteableBitmap(BitmapSource source)
        {
            WriteableBitmap wb = source as WriteableBitmap;
            if (wb != null)
            {
                PixelWidth = wb.PixelWidth;
                PixelHeight = wb.PixelHeight;
                Pixels = (int[])wb.Pixels.Clone();
            }
            else if (source.Data != null)
            {
                using (Image<Rgba32> image = Image.Load<Rgba32>(source.Data))
                {
                    SetPixels(image);
                }
            }
            else
            {
                PixelWidth = source.PixelWidth;
                PixelHeight = source.PixelHeight;
                Pixels = new int[PixelWidth * PixelHeight];
            }
        }

        /// <summary>A bitmap of the element's size with the element rendered into it.</summary>
        public WriteableBitmap(UIElement element, Transform transform)
            : this(SizeOf(element, true), SizeOf(element, false))
        {
            Render(element, transform);
        }

        public int[] Pixels { get; private set; }

        private static int SizeOf(UIElement element, bool width)
        {
            FrameworkElement fe = element as FrameworkElement;
            if (fe == null) return 0;
            return (int)Math.Max(0, Math.Round(width ? fe.ActualWidth : fe.ActualHeight));
        }

        /// <summary>Fills the element's area (moved by a TranslateTransform) with its solid background colour.</summary>
        public void Render(UIElement element, Transform transform)
        {
            Brush background = null;
            if (element is Panel) background = ((Panel)element).Background;
            else if (element is Control) background = ((Control)element).Background;
            else if (element is Border) background = ((Border)element).Background;
            SolidColorBrush solid = background as SolidColorBrush;
            if (solid == null || solid.Color.A == 0) return;
            TranslateTransform move = transform as TranslateTransform;
            int left = move == null ? 0 : (int)move.X;
            int top = move == null ? 0 : (int)move.Y;
            int right = Math.Min(PixelWidth, left + SizeOf(element, true));
            int bottom = Math.Min(PixelHeight, top + SizeOf(element, false));
            int argb = Premultiply(solid.Color.A, solid.Color.R, solid.Color.G, solid.Color.B);
            for (int y = Math.Max(0, top); y < bottom; y++)
            {
                for (int x = Math.Max(0, left); x < right; x++) Pixels[y * PixelWidth + x] = argb;
            }
        }

        public void Invalidate()
        {
        }

        internal void SetPixels(Image<Rgba32> image)
        {
            PixelWidth = image.Width;
            PixelHeight = image.Height;
            Pixels = new int[image.Width * image.Height];
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    Rgba32 p = image[x, y];
                    Pixels[y * image.Width + x] = Premultiply(p.A, p.R, p.G, p.B);
                }
            }
        }

        internal Image<Rgba32> ToImage()
        {
            Image<Rgba32> image = new Image<Rgba32>(PixelWidth, PixelHeight);
            for (int y = 0; y < PixelHeight; y++)
            {
                for (int x = 0; x < PixelWidth; x++)
                {
                    int v = Pixels[y * PixelWidth + x];
                    byte a = (byte)(v >> 24);
                    image[x, y] = a == 0 ? new Rgba32(0, 0, 0, 0)
                        : new Rgba32(Unpremultiply(v >> 16, a), Unpremultiply(v >> 8, a), Unpremultiply(v, a), a);
                }
            }
            return image;
        }

        private static int Premultiply(byte a, byte r, byte g, byte b)
        {
            return (a << 24) | (r * a / 255 << 16) | (g * a / 255 << 8) | (b * a / 255);
        }

        private static byte Unpremultiply(int channel, byte a)
        {
            return (byte)Math.Min(255, (channel & 0xFF) * 255 / a);
        }
    }

    public static class Extensions
    {
        /// <summary>Encodes the bitmap, scaled to the target size, as a JPEG of the given quality (orientation is ignored).</summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            using (Image<Rgba32> image = bitmap.ToImage())
            {
                if (targetWidth != image.Width || targetHeight != image.Height)
                {
                    image.Mutate(c => c.Resize(targetWidth, targetHeight));
                }
                image.SaveAsJpeg(targetStream, new JpegEncoder { Quality = Math.Max(1, Math.Min(100, quality)) });
            }
        }

        /// <summary>Decodes a JPEG (or any image ImageSharp reads) into the bitmap, taking its size.</summary>
        public static void LoadJpeg(this WriteableBitmap bitmap, Stream sourceStream)
        {
            using (Image<Rgba32> image = Image.Load<Rgba32>(sourceStream))
            {
                bitmap.SetPixels(image);
            }
        }
    }
}
