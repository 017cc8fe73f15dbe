// Part of the replacement servers: stands in for the proxy's and the WASP's outgoing web access. It fetches outside
// URLs from the local origin servers through the host map and never contacts any other address.
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace StubServers
{
    internal class OriginFetcher : IDisposable
    {
        internal class Request
        {
            public string Method = "GET";
            public Uri Url;
            public byte[] Form;             // application/x-www-form-urlencoded body of a POST
            public string Referer;
            public string Authorization;
            public bool TrustAnyCertificate;
        }

        internal class Response
        {
            public int Status;
            public Uri Url;
            public string ContentType = "";
            public string ContentDisposition;
            public Uri Location;
            public byte[] Body;
        }

        internal class UnmappedHostException : Exception
        {
            public UnmappedHostException(string host) : base("Host not mapped: " + host)
            {
            }
        }

        internal class BadCertificateException : Exception
        {
            public BadCertificateException(Exception inner) : base("Certificate not trusted", inner)
            {
            }
        }

        private readonly Servers m_servers;
        private readonly HttpClient m_strict;
        private readonly HttpClient m_lenient;

        public OriginFetcher(Servers servers)
        {
            m_servers = servers;
            m_strict = MakeClient(CheckCertificate);
            m_lenient = MakeClient((message, certificate, chain, errors) => true);
        }

        private static HttpClient MakeClient(Func<HttpRequestMessage, X509Certificate2, X509Chain, SslPolicyErrors, bool> check)
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.AllowAutoRedirect = false;
            handler.UseCookies = false;
            handler.UseProxy = false;
            handler.ServerCertificateCustomValidationCallback = check;
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        }

        /// <summary>
        /// Trusts only the servers' own certificate (as if a known authority had issued it), and only for the names it holds.
        /// </summary>
        private bool CheckCertificate(HttpRequestMessage message, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (!m_servers.IsOwnCertificate(message, certificate, chain, errors))
            {
                return false;
            }
            string host = message.Headers.Host ?? message.RequestUri.Host;
            int colon = host.IndexOf(':');
            if (colon > 0)
            {
                host = host.Substring(0, colon);
            }
            foreach (X509Extension extension in certificate.Extensions)
            {
                if (extension.Oid.Value == "2.5.29.17")
                {
                    X509SubjectAlternativeNameExtension names = new X509SubjectAlternativeNameExtension(extension.RawData);
                    if (names.EnumerateDnsNames().Any(name => string.Equals(name, host, StringComparison.OrdinalIgnoreCase)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public async Task<Response> Send(Request request)
        {
            Uri mapped = m_servers.MapUri(request.Url);
            if (mapped == null)
            {
                throw new UnmappedHostException(request.Url.Host);
            }

            using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(request.Method), mapped))
            {
                // The origin serves its sites by host name; the name is also the one the certificate is checked for.
                message.Headers.Host = request.Url.IsDefaultPort ? request.Url.Host : request.Url.Authority;
                if (request.Referer != null && Uri.IsWellFormedUriString(request.Referer, UriKind.Absolute))
                {
                    message.Headers.Referrer = new Uri(request.Referer);
                }
                if (request.Authorization != null)
                {
                    message.Headers.TryAddWithoutValidation("Authorization", request.Authorization);
                }
                if (request.Form != null)
                {
                    message.Content = new ByteArrayContent(request.Form);
                    message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
                }

                HttpResponseMessage reply;
                try
                {
                    reply = await (request.TrustAnyCertificate ? m_lenient : m_strict).SendAsync(message);
                }
                catch (HttpRequestException e) when (e.HttpRequestError == HttpRequestError.SecureConnectionError)
                {
                    throw new BadCertificateException(e);
                }

                using (reply)
                {
                    Response response = new Response();
                    response.Status = (int)reply.StatusCode;
                    response.Url = request.Url;
                    response.Body = await reply.Content.ReadAsByteArrayAsync();
                    if (reply.Content.Headers.ContentType != null)
                    {
                        response.ContentType = reply.Content.Headers.ContentType.MediaType ?? "";
                    }
                    if (reply.Content.Headers.ContentDisposition != null)
                    {
                        response.ContentDisposition = reply.Content.Headers.ContentDisposition.ToString();
                    }
                    if (response.Status >= 300 && response.Status < 400 && reply.Headers.Location != null)
                    {
                        response.Location = new Uri(request.Url, reply.Headers.Location);
                    }
                    return response;
                }
            }
        }

        /// <summary>
        /// Sends the request and follows redirects; prepare (may be null) sets up each request before it goes out.
        /// With stopAtSecureUpgrade an http page that moves to https is returned as the redirect it is.
        /// </summary>
        public async Task<Response> Follow(Request request, Action<Request> prepare, bool stopAtSecureUpgrade)
        {
            for (int hop = 0; hop < 10; hop++)
            {
                if (prepare != null)
                {
                    prepare(request);
                }
                Response response = await Send(request);
                if (response.Location == null
                    || (stopAtSecureUpgrade && request.Url.Scheme == Uri.UriSchemeHttp && response.Location.Scheme == Uri.UriSchemeHttps))
                {
                    return response;
                }

                bool keepMethod = response.Status == 307 || response.Status == 308;
                request = new Request
                {
                    Url = response.Location,
                    Method = keepMethod ? request.Method : "GET",
                    Form = keepMethod ? request.Form : null,
                    Referer = request.Referer,
                    Authorization = response.Location.Host == request.Url.Host ? request.Authorization : null,
                    TrustAnyCertificate = request.TrustAnyCertificate
                };
            }
            throw new HttpRequestException("Too many redirects");
        }

        public void Dispose()
        {
            m_strict.Dispose();
            m_lenient.Dispose();
        }
    }
}
