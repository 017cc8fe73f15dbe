using System;
using System.IO;
using System.Text;

namespace Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.UserAgent
{
    /// <summary>
    /// Builds the binary body of a proxy request. All numbers are big-endian.
    ///
    ///   byte    version (1)
    ///   int32   request type (UserAgentProxy.REQ_*)
    ///   string  host (as given, already URL-encoded by the caller)
    ///   string  referer
    ///   int32   page id
    ///   int32   pointer
    ///   byte    image quality
    ///   int32   post data length, then the post data bytes
    ///
    /// A string is an int32 byte count followed by its UTF-8 bytes; null is written as "".
    /// </summary>
    internal static class ProxyRequestBinaryBody
    {
        public const byte VERSION = 1;

        public static byte[] Generate(int type, string host, string referer, int pageId, int pointer, byte[] postData, byte imageQuality)
        {
            using (MemoryStream body = new MemoryStream())
            {
                body.WriteByte(VERSION);
                WriteInt(body, type);
                WriteString(body, host);
                WriteString(body, referer);
                WriteInt(body, pageId);
                WriteInt(body, pointer);
                body.WriteByte(imageQuality);

                if (postData != null)
                {
                    WriteInt(body, postData.Length);
                    body.Write(postData, 0, postData.Length);
                }
                else
                {
                    WriteInt(body, 0);
                }

                return body.ToArray();
            }
        }

        private static void WriteInt(Stream stream, int value)
        {
            stream.WriteByte((byte)(value >> 24));
            stream.WriteByte((byte)(value >> 16));
            stream.WriteByte((byte)(value >> 8));
            stream.WriteByte((byte)value);
        }

        private static void WriteString(Stream stream, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            WriteInt(stream, bytes.Length);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
