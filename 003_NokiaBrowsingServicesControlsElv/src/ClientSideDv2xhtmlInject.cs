/*
 * Loads a UTF-16 text resource from the ProxyWindow assembly once and gives the same string to
 * every caller. Instance creates the single object lazily with double-checked locking and runs
 * ReadFile before publishing it. GetInject then returns the cached text.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;

namespace Nokia.Browsing.Services.Controls.Elvelix
{
    // This class is used to load contents from specific file for javascript injecting
    internal class ClientSideDv2xhtmlInject
    {
        /// <summary>
        /// Volatile so that a thread reading the reference outside the lock sees it only after it
        /// has been fully assigned.
        /// </summary>
        private static volatile ClientSideDv2xhtmlInject _classInstance = null;
        private static readonly object _threadSafetyLock = new object();

        private string m_inject;

        private ClientSideDv2xhtmlInject()
        {

        }
        public static ClientSideDv2xhtmlInject Instance
        {
            get
            {
                if (_classInstance == null)
                {
                    lock (_threadSafetyLock)
                    {
                        // Checked again inside the lock because another thread may have created
                        // the instance while this one waited; if ReadFile throws, nothing is
                        // published and the next access tries again.
                        if (_classInstance == null)
                        {
                            // The file is read before the instance is published, so a thread that
                            // skips the lock never sees an unread instance.
                            ClientSideDv2xhtmlInject instance = new ClientSideDv2xhtmlInject();
                            instance.ReadFile();
                            _classInstance = instance;
                        }
                    }
                }

                return _classInstance;
            }
        }
        private void ReadFile()
        {
            const string fileLocation = "/Nokia.Browsing.Services.Controls.Elvelix.ProxyWindow;component/ClientSideDv2xhtmlInject.txt";

            Uri uri = new Uri(fileLocation, UriKind.Relative);
            var resourceStream = Application.GetResourceStream(uri);

            // Encoding.Unicode reads the text as UTF-16 little-endian, so the resource must be
            // stored that way.
            var stream = new StreamReader(resourceStream.Stream, System.Text.Encoding.Unicode);
            m_inject = stream.ReadToEnd();
            stream.Close();
        }

        public string GetInject()
        {
            return m_inject;
        }
    }
}
