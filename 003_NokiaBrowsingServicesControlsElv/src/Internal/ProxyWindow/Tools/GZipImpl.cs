using System.IO.IsolatedStorage;
using EasyGZ;
using System.IO;

namespace Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.Tools
{
    // GZip ultility
    // Forked from : http://code.google.com/p/easygz/source/browse/trunk/${/
    // http://easygz.googlecode.com/svn/trunk/WP7_library_test/EasyGZLib/GZipStream.cs
    // http://easygz.googlecode.com/svn/trunk/WP7_library_test/SilverInflator/Inflator.cs
    // http://www.codeproject.com/KB/cs/Zip_compression_for_NET_CF.aspx?msg=3514031#xx3514031xx

    // Limitation : Ported limited functionality to use  only as gzip decompressor

    internal class GZipImpl
    {
        /// <summary>
        /// This is a method for ungzip the gzip stream given.
        /// </summary>
        /// <param name="compressedStream">gzip stream</param>
        /// <param name="compressedSize">gzip stream size</param>
        /// <param name="uncompressedSize">uncompressed buffer size</param>
        /// <param name="uncompressedStream">ungzipped stream</param>

        public static void gunzip(MemoryStream compressedStream,
            int compressedSize,
            int uncompressedSize,
            MemoryStream uncompressedStream)
        {
            // The sizes are not used; decompression reads until the gzip stream ends.
            GZipStream gzip = new GZipStream(compressedStream, CompressionMode.Decompress);
            WriteStream(gzip, uncompressedStream);
        }

        /// <summary>
        /// Copies source to dest in 2048-byte blocks until Read returns zero or less, then flushes
        /// dest.
        /// </summary>
        public static void WriteStream(Stream source, Stream dest)
        {
            // The isolated storage handle is opened and disposed but never used in the copy.
            using (IsolatedStorageFile root = IsolatedStorageFile.GetUserStoreForApplication())
            {
                byte[] buffer = new byte[2048];

                while (true)
                {
                    int len = source.Read(buffer, 0, buffer.Length);
                    if (len <= 0)
                    {
                        dest.Flush();
                        break;
                    }

                    dest.Write(buffer, 0, len);
                }
            }
        }
    }
}
