using System;
using System.IO;
using System.Net;
using Microsoft.Phone.Controls;
using StubServers;
using Xunit;

namespace Elvelix.Tests
{
    /// <summary>
    /// The local servers, started once for the test classes of the "Servers" collection. The host trusts their own
    /// certificate and sends the WebBrowser's outside addresses to them, as PhoneHost does.
    /// </summary>
    public class ServersFixture : IDisposable
    {
        public Servers Servers { get; private set; }

        private readonly string m_dataFolder = Path.Combine(Path.GetTempPath(), "elvelix-servers-" + Path.GetRandomFileName());

        public ServersFixture()
        {
            Servers = Servers.Start(new ServerSettings { DataFolder = m_dataFolder });
            ServicePointManager.ServerCertificateValidationCallback = Servers.IsOwnCertificate;
            WebBrowser.MapUri = Servers.MapUri;
        }

        public void Dispose()
        {
            WebBrowser.MapUri = null;
            Servers.Dispose();
            Directory.Delete(m_dataFolder, true);
        }

        /// <summary>The device ids and keys the servers' handshake has issued, as "id key" lines.</summary>
        public string[] IssuedDevices()
        {
            string file = Path.Combine(m_dataFolder, "devices.txt");
            return File.Exists(file) ? File.ReadAllLines(file) : new string[0];
        }
    }

    [CollectionDefinition("Servers")]
    public class ServersCollection : ICollectionFixture<ServersFixture>
    {
    }
}
