// Stand-in for Silverlight's System.Windows.Media.Imaging: bitmaps keep their bytes and size; pixels are decoded
// and encoded through SixLabors.ImageSharp.
using System;
using System.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace System.Windows.Media.Imaging
{
    [Flags]
    public enum BitmapCreateOptions { None = 0, DelayCreation = 2, IgnoreImageCache = 8, BackgroundCreation = 16 }

    public class BitmapSource : ImageSource
    {
        public int PixelWidth { get; protected set; }
        public int PixelHeight { get; protected set; }

        /// <summary>The encoded image the source was set from (null for a blank or drawn bitmap).</summary>
        public byte[] Data { get; protected set; }

        public virtual void SetSource(Stream streamSource)
        {
            MemoryStream ms = new MemoryStream();
            streamSource.CopyTo(ms);
            Data = ms.ToArray();
            try
            {
                IImageInfo info = Image.Identify(Data);
                PixelWidth = info.Width;
                PixelHeight = info.Height;
            }
            catch (Exception)
            {
                PixelWidth = PixelHeight = 0;
            }
        }
    }

    public class BitmapImage : BitmapSource
    {
        private Uri m_uri;

        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }

        public BitmapCreateOptions CreateOptions { get; set; }
        public int DecodePixelWidth { get; set; }
        public int DecodePixelHeight { get; set; }

        /// <summary>Images named by a resource path are read from the app's resources; web images are not fetched.</summary>
        public Uri UriSource
        {
            get { return m_uri; }
            set
            {
                m_uri = value;
                if (value != null && !value.IsAbsoluteUri)
                {
                    System.Windows.Resources.StreamResourceInfo r = Application.GetResourceStream(value);
                    if (r != null) SetSource(r.Stream);
                }
            }
        }

        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;

        public override void SetSource(Stream streamSource)
        {
            base.SetSource(streamSource);
            EventHandler<RoutedEventArgs> h = ImageOpened;
            if (h != null) h(this, new RoutedEventArgs { OriginalSource = this });
        }
    }
}
