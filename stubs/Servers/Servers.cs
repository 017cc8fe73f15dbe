// Replacement for the servers the app talks to: starts the WASP API, the ACA handshake and proxy, the origin sites and
// the Windows Live sign-in stand-in on 127.0.0.1, and maps the outside host names to them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StubServers
{
    public class Servers : IDisposable
    {
        private readonly List<WebApplication> m_apps = new List<WebApplication>();
        // outside host -> { http port, https port (0 = none) }
        private readonly Dictionary<string, int[]> m_hosts = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        private bool m_temporaryDataFolder;
        private Aca m_aca;

        public int AcaPort { get; private set; }
        public int AcaSecurePort { get; private set; }
        public int WaspPort { get; private set; }
        public int WaspSecurePort { get; private set; }
        public int OriginPort { get; private set; }
        public int OriginSecurePort { get; private set; }
        public int SignInPort { get; private set; }
        public IDictionary<string, string> HostMap { get; private set; }
        public string SkyDriveFolder { get; private set; }

        // The ACA's switches (see Aca): hold device-ID handshakes back; refuse every device.
        public bool HoldHandshakes { get { return m_aca.HoldHandshakes; } set { m_aca.HoldHandshakes = value; } }
        public bool DenyDevices { get { return m_aca.DenyDevices; } set { m_aca.DenyDevices = value; } }

        internal string DataFolder { get; private set; }
        internal string ContentFolder { get; private set; }
        internal X509Certificate2 Certificate { get; private set; }

        // One certificate for every start in this process, as a server keeps its certificate over a restart: a client that
        // trusts it trusts restarted servers too.
        private static readonly X509Certificate2 s_certificate = MakeCertificate();
        internal OriginFetcher Fetcher { get; private set; }
        internal SiteIndex Index { get; private set; }

        private Servers()
        {
        }

        public static Servers Start(ServerSettings settings)
        {
            Servers servers = new Servers();
            try
            {
                servers.Run(settings ?? new ServerSettings());
            }
            catch
            {
                servers.Dispose();
                throw;
            }
            return servers;
        }

        private void Run(ServerSettings settings)
        {
            DataFolder = settings.ResolveDataFolder(out m_temporaryDataFolder);
            SkyDriveFolder = Path.Combine(DataFolder, "skydrive");
            Directory.CreateDirectory(SkyDriveFolder);
            ContentFolder = Path.Combine(AppContext.BaseDirectory, "data");
            Certificate = s_certificate;
            Fetcher = new OriginFetcher(this);
            Index = new SiteIndex(Path.Combine(ContentFolder, "site"));

            int[] ports = Listen(settings.SignInPort, -1, new SignIn().Handle);
            SignInPort = ports[0];

            ports = Listen(settings.OriginPort, settings.OriginSecurePort, new OriginSite(this).Handle);
            OriginPort = ports[0];
            OriginSecurePort = ports[1];

            ports = Listen(settings.WaspPort, settings.WaspSecurePort, new Wasp(this).Handle);
            WaspPort = ports[0];
            WaspSecurePort = ports[1];

            ports = Listen(settings.AcaPort, settings.AcaSecurePort, new Proxy(this, m_aca = new Aca(DataFolder)).Handle);
            AcaPort = ports[0];
            AcaSecurePort = ports[1];

            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string host in ServerSettings.OriginHosts)
            {
                m_hosts[host] = new int[] { OriginPort, OriginSecurePort };
            }
            foreach (string host in ServerSettings.SignInHosts)
            {
                m_hosts[host] = new int[] { SignInPort, 0 };
            }
            foreach (KeyValuePair<string, int[]> pair in m_hosts)
            {
                map[pair.Key] = "127.0.0.1:" + pair.Value[0];
            }
            HostMap = map;
        }

        /// <summary>A client's certificate check that trusts these servers' own certificate only.</summary>
        public bool IsOwnCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            return certificate != null && certificate.GetRawCertData().AsSpan().SequenceEqual(Certificate.RawData);
        }

        /// <summary>
        /// Rewrites an outside URL to the local server of its host: https goes to the host's secure port when it has one.
        /// Local addresses are returned unchanged; a host that is not mapped gives null (it must not be contacted).
        /// </summary>
        public Uri MapUri(Uri outside)
        {
            if (outside == null || !outside.IsAbsoluteUri)
            {
                return null;
            }
            if (outside.IsLoopback)
            {
                return outside;
            }
            int[] ports;
            if (!m_hosts.TryGetValue(outside.Host, out ports))
            {
                return null;
            }
            UriBuilder builder = new UriBuilder(outside);
            builder.Host = "127.0.0.1";
            if (outside.Scheme == Uri.UriSchemeHttps && ports[1] > 0)
            {
                builder.Port = ports[1];
            }
            else
            {
                builder.Scheme = Uri.UriSchemeHttp;
                builder.Port = ports[0];
            }
            return builder.Uri;
        }

        public void Dispose()
        {
            foreach (WebApplication app in m_apps)
            {
                app.StopAsync().GetAwaiter().GetResult();
                ((IDisposable)app).Dispose();
            }
            m_apps.Clear();
            if (Fetcher != null)
            {
                Fetcher.Dispose();
                Fetcher = null;
            }
            if (m_temporaryDataFolder && Directory.Exists(DataFolder))
            {
                Directory.Delete(DataFolder, true);
            }
        }

        /// <summary>
        /// Starts one server on 127.0.0.1 (httpsPort -1 = no https endpoint) and returns the bound { http, https } ports.
        /// </summary>
        private int[] Listen(int httpPort, int httpsPort, RequestDelegate handler)
        {
            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            // The servers live as long as this object, not the console: no Ctrl+C or SIGTERM handling of their own.
            builder.Services.AddSingleton<IHostLifetime>(new ObjectLifetime());
            builder.WebHost.UseKestrelHttpsConfiguration();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, httpPort);
                if (httpsPort >= 0)
                {
                    kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(Certificate));
                }
            });
            WebApplication app = builder.Build();
            app.Run(handler);
            m_apps.Add(app);
            app.StartAsync().GetAwaiter().GetResult();

            int[] ports = new int[2];
            foreach (string address in app.Urls)
            {
                Uri uri = new Uri(address);
                ports[uri.Scheme == Uri.UriSchemeHttps ? 1 : 0] = uri.Port;
            }
            return ports;
        }

        private static X509Certificate2 MakeCertificate()
        {
            using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                CertificateRequest request = new CertificateRequest("CN=Stub Servers", key, HashAlgorithmName.SHA256);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                foreach (string host in ServerSettings.CertificateHosts)
                {
                    names.AddDnsName(host);
                }
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    // Reloaded from PFX so the private key is usable by the TLS stack on every platform.
                    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
                }
            }
        }

        private class ObjectLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(System.Threading.CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }

            public Task StopAsync(System.Threading.CancellationToken cancellationToken)
            {
                return Task.CompletedTask;
            }
        }

        #region Helpers shared by the servers

        /// <summary>
        /// Writes a whole reply with its Content-Length.
        /// </summary>
        internal static Task Reply(HttpContext context, int status, string contentType, byte[] body)
        {
            context.Response.StatusCode = status;
            if (contentType != null)
            {
                context.Response.ContentType = contentType;
            }
            context.Response.ContentLength = body.Length;
            return context.Response.Body.WriteAsync(body, 0, body.Length);
        }

        internal static Task Reply(HttpContext context, int status, string contentType, string body)
        {
            return Reply(context, status, contentType, Encoding.UTF8.GetBytes(body));
        }

        /// <summary>
        /// The request target exactly as the client sent it (path and query).
        /// </summary>
        internal static string RawTarget(HttpContext context)
        {
            IHttpRequestFeature feature = context.Features.Get<IHttpRequestFeature>();
            return feature.RawTarget;
        }

        internal static async Task<byte[]> ReadAll(Stream stream)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                await stream.CopyToAsync(memory);
                return memory.ToArray();
            }
        }

        #endregion
    }
}
