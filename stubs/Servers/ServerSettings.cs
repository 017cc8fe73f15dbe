// Stand-in for the servers' deployment settings: the local ports, the data folder, and the one host map that sends the
// outside host names the app and its pages use to the local servers.
using System.Collections.Generic;
using System.IO;

namespace StubServers
{
    public class ServerSettings
    {
        // 0 = pick a free port on 127.0.0.1
        public int AcaPort, AcaSecurePort, WaspPort, WaspSecurePort, OriginPort, OriginSecurePort, SignInPort;

        // Where SkyDrive uploads, the device list and the test-device list go; default a new temp folder.
        public string DataFolder;

        // Outside host names served by the origin site (each has a folder under data/site/).
        internal static readonly string[] OriginHosts =
        {
            "www.example.com", "secure.example.com", "badcert.example.com", "www.bing.com",
            "conversations.contoso.example", "www.contoso.example", "static.contoso.example", "support.contoso.example",
            "support.example", "www.vendor.example", "m.vendor.example"
        };

        // The part of the local sites each smart text service searches: pages whose address, after http://, starts with one
        // of these. A service not named here searches every site, as a web search does.
        internal static readonly Dictionary<string, string[]> SmartTextSites = new Dictionary<string, string[]>
        {
            { "wikipedia", new[] { "www.example.com/about.html", "support.example/", "support.contoso.example/" } },
            { "youtube", new[] { "www.example.com/video.html" } }
        };

        // Outside host names served by the Windows Live sign-in stand-in.
        internal static readonly string[] SignInHosts = { "login.live.com" };

        // Names in the origin's certificate; a mapped https host missing here is a bad certificate for the proxy.
        internal static readonly string[] CertificateHosts = { "www.example.com", "secure.example.com", "localhost" };

        /// <summary>
        /// The data folder to use; temporary is true when it is a new temp folder (removed when the servers stop).
        /// </summary>
        internal string ResolveDataFolder(out bool temporary)
        {
            temporary = string.IsNullOrEmpty(DataFolder);
            string folder = temporary ? Path.Combine(Path.GetTempPath(), "stubservers-" + Path.GetRandomFileName()) : DataFolder;
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
