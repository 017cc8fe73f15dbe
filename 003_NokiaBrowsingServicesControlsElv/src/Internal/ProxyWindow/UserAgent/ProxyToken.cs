using System;
using System.Security.Cryptography;
using System.Text;

namespace Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.UserAgent
{
    /// <summary>
    /// Signs a proxy request with the device key the proxy handed out in the device-ID handshake.
    ///
    /// The token is "nowMs:signature", where signature is the Base64 HMAC-SHA256, keyed with the
    /// UTF-8 device key, of the UTF-8 text deviceId + "\n" + data + "\n" + nowMs followed by the
    /// post data bytes. The proxy computes the same value with the key it issued to that device
    /// id, and compares nowMs with its own clock.
    /// </summary>
    internal static class ProxyToken
    {
        public static string Generate(string deviceId, string deviceKey, string data, byte[] postData, long nowMs)
        {
            byte[] text = Encoding.UTF8.GetBytes((deviceId ?? "") + "\n" + (data ?? "") + "\n" + nowMs.ToString());
            byte[] message = text;

            if (postData != null && postData.Length > 0)
            {
                message = new byte[text.Length + postData.Length];
                Buffer.BlockCopy(text, 0, message, 0, text.Length);
                Buffer.BlockCopy(postData, 0, message, text.Length, postData.Length);
            }

            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(deviceKey ?? "")))
            {
                // Base64 uses only letters, digits, '+', '/' and '=', so the token is safe in a header.
                return nowMs.ToString() + ":" + Convert.ToBase64String(hmac.ComputeHash(message));
            }
        }
    }
}
