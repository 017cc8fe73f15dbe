// Part of the replacement servers: stands in for their image work (placeholder pictures for start-page tiles and site
// images, re-encoding origin images for the proxy's image quality, the average colour for images-off pages). ImageSharp.
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace StubServers
{
    internal static class Pictures
    {
        /// <summary>
        /// Draws a picture for a name: diagonal stripes of two colours taken from the name's hash.
        /// </summary>
        public static byte[] Render(string name, int width, int height, bool jpeg)
        {
            uint hash = 2166136261;
            foreach (char c in name)
            {
                hash = (hash ^ c) * 16777619;
            }
            Rgba32 dark = new Rgba32((byte)(hash & 0x7F), (byte)((hash >> 8) & 0x7F), (byte)((hash >> 16) & 0x7F));
            Rgba32 light = new Rgba32((byte)(dark.R + 96), (byte)(dark.G + 96), (byte)(dark.B + 96));
            int band = Math.Max(2, Math.Max(width, height) / 6);

            using (Image<Rgba32> image = new Image<Rgba32>(Math.Max(1, width), Math.Max(1, height)))
            using (MemoryStream output = new MemoryStream())
            {
                for (int y = 0; y < image.Height; y++)
                {
                    for (int x = 0; x < image.Width; x++)
                    {
                        image[x, y] = ((x + y) / band) % 2 == 0 ? dark : light;
                    }
                }
                if (jpeg)
                {
                    image.SaveAsJpeg(output);
                }
                else
                {
                    image.SaveAsPng(output);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Prepares an origin image for an image chunk at the client's quality level (4 low, 6 medium, 8 high):
        /// high keeps PNG and JPEG as they are; lower levels scale the image down and send it as JPEG.
        /// </summary>
        public static byte[] ForQuality(byte[] data, int quality, out string type)
        {
            IImageFormat format;
            using (Image<Rgba32> image = Image.Load<Rgba32>(data, out format))
            using (MemoryStream output = new MemoryStream())
            {
                if (quality >= 8)
                {
                    if (format is PngFormat || format is JpegFormat)
                    {
                        type = format is PngFormat ? "image/png" : "image/jpg";
                        return data;
                    }
                    image.SaveAsPng(output);
                    type = "image/png";
                    return output.ToArray();
                }

                int maxWidth = Math.Max(1, quality) * 40;
                bool scaled = image.Width > maxWidth;
                if (scaled)
                {
                    image.Mutate(x => x.Resize(maxWidth, 0));
                }
                image.SaveAsJpeg(output, new JpegEncoder { Quality = Math.Max(1, quality) * 10 + 20 });
                if (!scaled && output.Length >= data.Length && (format is PngFormat || format is JpegFormat))
                {
                    // A small picture that JPEG does not make smaller is sent as it came.
                    type = format is PngFormat ? "image/png" : "image/jpg";
                    return data;
                }
                type = "image/jpg";
                return output.ToArray();
            }
        }

        /// <summary>
        /// The image's average colour over a white page, as "#RRGGBB".
        /// </summary>
        public static string AverageColor(byte[] data)
        {
            using (Image<Rgba32> image = Image.Load<Rgba32>(data))
            {
                long r = 0, g = 0, b = 0;
                image.ProcessPixelRows(rows =>
                {
                    for (int y = 0; y < rows.Height; y++)
                    {
                        foreach (Rgba32 pixel in rows.GetRowSpan(y))
                        {
                            int white = 255 - pixel.A;
                            r += (pixel.R * pixel.A + 255 * white) / 255;
                            g += (pixel.G * pixel.A + 255 * white) / 255;
                            b += (pixel.B * pixel.A + 255 * white) / 255;
                        }
                    }
                });
                long count = (long)image.Width * image.Height;
                return "#" + (r / count).ToString("X2") + (g / count).ToString("X2") + (b / count).ToString("X2");
            }
        }
    }
}
