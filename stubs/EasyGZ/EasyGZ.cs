// Stand-in for the EasyGZ library (GZipStream, CompressionMode, StreamUtils) over System.IO.Compression.
using System.IO;

namespace EasyGZ
{
    /// <summary>
    /// Each EasyGZ mode maps onto System.IO.Compression's matching GZipStream mode.
    /// </summary>
    public enum CompressionMode
    {
        Decompress,
        Compress
    }

    public class GZipStream : System.IO.Compression.GZipStream
    {
        public GZipStream(Stream stream, CompressionMode mode)
            : base(stream, mode == CompressionMode.Decompress ? System.IO.Compression.CompressionMode.Decompress : System.IO.Compression.CompressionMode.Compress)
        {
        }
    }

    public static class StreamUtils
    {
        public static void CopyStream(Stream source, Stream destination)
        {
            source.CopyTo(destination);
            destination.Flush();
        }
    }
}
