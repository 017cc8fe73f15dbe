using System;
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

        public ServersFixture()
        {
            Servers = Servers.Start(new ServerSettings());
            ServicePointManager.ServerCertificateValidationCallback = Servers.IsOwnCertificate;
            WebBrowser.MapUri = Servers.MapUri;
        }

        public void Dispose()
        {
            WebBrowser.MapUri = null;
            Servers.Dispose();
        }
    }

    [CollectionDefinition("Servers")]
    public class ServersCollection : ICollectionFixture<ServersFixture>
    {
    }
}
