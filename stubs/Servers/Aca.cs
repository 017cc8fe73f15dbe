// Stand-in for the ACA device-ID service: the handshake (POST https://{aca}/device_ID with x-nokiabrowser-host: htdocs)
// issues a device id and key and the server's clock; the ids and keys are kept (also in the data folder), and the proxy
// checks each request's X-Nokia-Proxy-Token with them. A run may hold the handshakes back (a slow network) or have every
// device refused (a phone the service has shut out).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.UserAgent;

namespace StubServers
{
    internal class Aca
    {
        // A token's clock may differ from the server's by this much before the client is told its offset.
        private const long AllowedSkewMs = 2 * 60 * 1000;

        private readonly ConcurrentDictionary<string, string> m_keys = new ConcurrentDictionary<string, string>();
        private readonly string m_file;
        private readonly object m_fileLock = new object();
        private readonly ManualResetEventSlim m_handshakesOpen = new ManualResetEventSlim(true);

        public Aca(string dataFolder)
        {
            m_file = Path.Combine(dataFolder, "devices.txt");
            if (File.Exists(m_file))
            {
                foreach (string line in File.ReadAllLines(m_file))
                {
                    string[] parts = line.Split(' ');
                    if (parts.Length == 2)
                    {
                        m_keys[parts[0]] = parts[1];
                    }
                }
            }
        }

        /// <summary>
        /// True holds device-ID handshakes back until it is set false again.
        /// </summary>
        public bool HoldHandshakes
        {
            get { return !m_handshakesOpen.IsSet; }
            set
            {
                if (value)
                {
                    m_handshakesOpen.Reset();
                }
                else
                {
                    m_handshakesOpen.Set();
                }
            }
        }

        /// <summary>
        /// True refuses every device's token (Denied), also those of ids issued since.
        /// </summary>
        public bool DenyDevices { get; set; }

        public static long NowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Issues a new device id and key.
        /// </summary>
        public void Handshake(HttpContext context)
        {
            m_handshakesOpen.Wait();
            string id = "D" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            string key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            m_keys[id] = key;
            lock (m_fileLock)
            {
                File.AppendAllLines(m_file, new string[] { id + " " + key });
            }
            context.Response.Headers["Garbevia-Device-Id"] = id;
            context.Response.Headers["X-Nokia-Proxy-Token"] = key;
            context.Response.Headers["X-Nokia-Proxy-UTC"] = NowMs().ToString();
        }

        /// <summary>
        /// Checks a request's token against any of the texts the client may have signed. On failure sets the 407 headers
        /// (X-Nokia-Proxy-Reason: Denied, or X-Nokia-Proxy-Offset with the correction to add to the device clock) and
        /// returns false.
        /// </summary>
        public bool CheckToken(HttpContext context, string deviceId, string token, IEnumerable<string> signedTexts, byte[] postData)
        {
            string key;
            int colon = token != null ? token.IndexOf(':') : -1;
            long tokenMs;
            bool valid = false;
            if (!DenyDevices && deviceId != null && m_keys.TryGetValue(deviceId, out key) && colon > 0 && long.TryParse(token.Substring(0, colon), out tokenMs))
            {
                foreach (string text in signedTexts)
                {
                    if (CryptographicOperations.FixedTimeEquals(
                        System.Text.Encoding.ASCII.GetBytes(ProxyToken.Generate(deviceId, key, text, postData, tokenMs)),
                        System.Text.Encoding.ASCII.GetBytes(token)))
                    {
                        valid = true;
                        break;
                    }
                }
                if (valid)
                {
                    long skew = NowMs() - tokenMs;
                    if (Math.Abs(skew) <= AllowedSkewMs)
                    {
                        return true;
                    }
                    context.Response.StatusCode = 407;
                    context.Response.Headers["X-Nokia-Proxy-Offset"] = skew.ToString();
                    return false;
                }
            }
            context.Response.StatusCode = 407;
            context.Response.Headers["X-Nokia-Proxy-Reason"] = "Denied";
            return false;
        }
    }
}
