// Stand-in for the browsing proxy (it shares its endpoints with the ACA handshake). Reads the client's binary request
// (the ProxyRequestBinaryBody format), checks its token, fetches the origin page through the host map, runs its scripts,
// converts it to dv2xhtml and answers with the chunk stream. It keeps each page's links and forms by page id for clicks,
// and answers basic auth (401, then type 5), untrusted certificates (621, then type 7 "Ok"), http pages that move to
// https (SecureClientConnection, then type 3), downloads (ovi-download, then type 4) and script dialogs
// (JSAlert/JSConfirm/JSPrompt, then types 6/7/8). Its translation service stand-in: an address with
// wasp-translate=auto-LANG is fetched without the translate parameters and its text is marked "[LANG] ".
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp.Dom;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;

namespace StubServers
{
    internal class Proxy
    {
        private const int REQ_URL = 1;
        private const int REQ_CLICK = 2;
        private const int REQ_SSLREDIRECT = 3;
        private const int REQ_DOWNLOAD = 4;
        private const int REQ_BASIC_AUTH = 5;
        private const int REQ_JS_ALERT = 6;
        private const int REQ_JS_CONFIRM = 7;
        private const int REQ_JS_PROMPT = 8;
        private const int KeptPages = 2000;

        /// <summary>
        /// The request body (see ProxyRequestBinaryBody in the client): big-endian numbers, strings as an int32 byte count
        /// and UTF-8 bytes.
        /// </summary>
        private class Body
        {
            public int Type;
            public string Host;
            public string Referer;
            public int PageId;
            public int Pointer;
            public byte ImageQuality;
            public byte[] PostData;

            public static Body Parse(byte[] data)
            {
                try
                {
                    int at = 0;
                    if (data[at++] != 1)
                    {
                        return null;
                    }
                    Body body = new Body();
                    body.Type = ReadInt(data, ref at);
                    body.Host = ReadString(data, ref at);
                    body.Referer = ReadString(data, ref at);
                    body.PageId = ReadInt(data, ref at);
                    body.Pointer = ReadInt(data, ref at);
                    body.ImageQuality = data[at++];
                    int length = ReadInt(data, ref at);
                    body.PostData = new byte[length];
                    Buffer.BlockCopy(data, at, body.PostData, 0, length);
                    return at + length == data.Length ? body : null;
                }
                catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException || e is OverflowException)
                {
                    return null;
                }
            }

            private static int ReadInt(byte[] data, ref int at)
            {
                int value = BinaryPrimitives.ReadInt32BigEndian(new ReadOnlySpan<byte>(data, at, 4));
                at += 4;
                return value;
            }

            private static string ReadString(byte[] data, ref int at)
            {
                int length = ReadInt(data, ref at);
                string value = Encoding.UTF8.GetString(data, at, length);
                at += length;
                return value;
            }
        }

        /// <summary>
        /// What a page id stands for: a shown page (its links and forms), or a request waiting for the user
        /// ("auth", "certificate", "download", or the dialog "alert", "confirm", "prompt").
        /// </summary>
        private class PageRecord
        {
            public string DeviceId;
            public string Waiting;
            public OriginFetcher.Request Request;
            public Uri Url;
            public string Html;
            public List<string> Answers;
            public List<Dv2xhtml.Target> Targets;
        }

        private readonly Servers m_servers;
        private readonly Aca m_aca;
        private readonly ConcurrentDictionary<int, PageRecord> m_pages = new ConcurrentDictionary<int, PageRecord>();
        private int m_lastPageId;
        // "device host" -> Authorization header the user gave for that host
        private readonly ConcurrentDictionary<string, string> m_credentials = new ConcurrentDictionary<string, string>();
        // "device host" -> the user accepted that host's certificate
        private readonly ConcurrentDictionary<string, bool> m_trustedHosts = new ConcurrentDictionary<string, bool>();

        public Proxy(Servers servers, Aca aca)
        {
            m_servers = servers;
            m_aca = aca;
        }

        public async Task Handle(HttpContext context)
        {
            byte[] raw = await Servers.ReadAll(context.Request.Body);
            string host = WebUtility.UrlDecode(context.Request.Headers["x-nokiabrowser-host"].ToString());
            string path = Servers.RawTarget(context);

            if (host == "htdocs" && path == "/device_ID")
            {
                m_aca.Handshake(context);
                await Servers.Reply(context, 200, "text/plain", new byte[0]);
                return;
            }

            Body body = context.Request.Method == "POST" ? Body.Parse(raw) : null;
            Uri target;
            if (body == null || host.Length == 0
                || !Uri.TryCreate((context.Request.IsHttps ? "https://" : "http://") + host + path, UriKind.Absolute, out target))
            {
                await Servers.Reply(context, 400, "text/plain", "Bad proxy request");
                return;
            }

            string deviceId = context.Request.Headers["x-device-id"].ToString();
            string token = context.Request.Headers["X-Nokia-Proxy-Token"].ToString();
            // URL and download requests sign the address the client asked for; the others sign the page id.
            bool signsAddress = body.Type == REQ_URL || body.Type == REQ_DOWNLOAD;
            IEnumerable<string> signed = signsAddress
                ? SignedAddresses((context.Request.IsHttps ? "https://" : "http://") + host + path)
                : new string[] { body.PageId.ToString() };
            if (!m_aca.CheckToken(context, deviceId, token, signed, signsAddress ? null : body.PostData))
            {
                context.Response.ContentLength = 0;
                return;
            }

            PageRecord page = null;
            if (body.Type == REQ_CLICK || body.Type >= REQ_BASIC_AUTH)
            {
                if (!m_pages.TryGetValue(body.PageId, out page) || page.DeviceId != deviceId)
                {
                    await Servers.Reply(context, 404, "text/plain", "Unknown page");
                    return;
                }
            }
            string answer = Encoding.UTF8.GetString(body.PostData);

            switch (body.Type)
            {
                case REQ_URL:
                case REQ_SSLREDIRECT:
                    string language;
                    Uri origin = StripTranslate(target, out language);
                    await Load(context, deviceId, body, new OriginFetcher.Request { Url = origin }, language);
                    break;

                case REQ_CLICK:
                    if (page.Targets == null || body.Pointer < 0 || body.Pointer >= page.Targets.Count)
                    {
                        await Servers.Reply(context, 404, "text/plain", "Unknown link");
                        break;
                    }
                    Dv2xhtml.Target link = page.Targets[body.Pointer];
                    OriginFetcher.Request request = new OriginFetcher.Request { Url = link.Url, Referer = page.Url.AbsoluteUri };
                    if (link.IsForm && link.IsPost)
                    {
                        request.Method = "POST";
                        request.Form = body.PostData;
                    }
                    else if (link.IsForm)
                    {
                        request.Url = new UriBuilder(link.Url) { Query = answer }.Uri;
                    }
                    await Load(context, deviceId, body, request);
                    break;

                case REQ_DOWNLOAD:
                    await Download(context, deviceId, target);
                    break;

                case REQ_BASIC_AUTH:
                    if (page.Waiting != "auth")
                    {
                        await Servers.Reply(context, 409, "text/plain", "Not waiting for a password");
                        break;
                    }
                    m_credentials[deviceId + " " + page.Request.Url.Host] = "Basic " + Convert.ToBase64String(body.PostData);
                    await Load(context, deviceId, body, page.Request);
                    break;

                case REQ_JS_CONFIRM when page.Waiting == "certificate":
                    if (answer != "Ok")
                    {
                        await Servers.Reply(context, 409, "text/plain", "Certificate not accepted");
                        break;
                    }
                    m_trustedHosts[deviceId + " " + page.Request.Url.Host] = true;
                    await Load(context, deviceId, body, page.Request);
                    break;

                case REQ_JS_ALERT when page.Waiting == "alert":
                case REQ_JS_CONFIRM when page.Waiting == "confirm":
                case REQ_JS_PROMPT when page.Waiting == "prompt":
                    List<string> answers = new List<string>(page.Answers);
                    answers.Add(body.Type == REQ_JS_ALERT ? "" :
                        body.Type == REQ_JS_CONFIRM ? (answer == "OK" ? "true" : "false") :
                        answer.StartsWith("OK=") ? answer.Substring(3) : answer);
                    await Render(context, deviceId, body, page.Url, page.Html, answers);
                    break;

                default:
                    await Servers.Reply(context, 409, "text/plain", "Unexpected request type " + body.Type);
                    break;
            }
        }

        /// <summary>
        /// The forms of the address that the client may have signed: as received, unescaped, and without the root's slash.
        /// </summary>
        private static IEnumerable<string> SignedAddresses(string received)
        {
            HashSet<string> forms = new HashSet<string>();
            foreach (string address in new string[] { received, Uri.UnescapeDataString(received) })
            {
                forms.Add(address);
                if (address.EndsWith("/") && address.IndexOf('/', address.IndexOf("://") + 3) == address.Length - 1)
                {
                    forms.Add(address.TrimEnd('/'));
                }
            }
            return forms;
        }

        private int Remember(PageRecord record)
        {
            int id = Interlocked.Increment(ref m_lastPageId);
            m_pages[id] = record;
            PageRecord old;
            m_pages.TryRemove(id - KeptPages, out old);
            return id;
        }

        /// <summary>
        /// Applies what the device's user gave for a host: the password, and the acceptance of its certificate.
        /// </summary>
        private void Prepare(string deviceId, OriginFetcher.Request request)
        {
            string authorization;
            if (m_credentials.TryGetValue(deviceId + " " + request.Url.Host, out authorization))
            {
                request.Authorization = authorization;
            }
            request.TrustAnyCertificate = m_trustedHosts.ContainsKey(deviceId + " " + request.Url.Host);
        }

        private static Task Status(HttpContext context, int status)
        {
            return Servers.Reply(context, status, "text/plain", new byte[0]);
        }

        private static void EventHeaders(HttpContext context, int pageId, Uri url)
        {
            context.Response.Headers["Garbevia-Page-Id"] = pageId.ToString();
            context.Response.Headers["Garbevia-URI"] = url.AbsoluteUri;
        }

        private async Task Load(HttpContext context, string deviceId, Body body, OriginFetcher.Request request, string language = null)
        {
            OriginFetcher.Request last = request;
            OriginFetcher.Response response;
            try
            {
                response = await m_servers.Fetcher.Follow(request, r => { Prepare(deviceId, r); last = r; }, true);
            }
            catch (OriginFetcher.BadCertificateException)
            {
                EventHeaders(context, Remember(new PageRecord { DeviceId = deviceId, Waiting = "certificate", Request = last, Url = last.Url }), last.Url);
                context.Features.Get<IHttpResponseFeature>().ReasonPhrase = "Certificate Not Trusted";
                await Status(context, 621);
                return;
            }
            catch (OriginFetcher.UnmappedHostException)
            {
                await Status(context, 502);
                return;
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                await Status(context, 504);
                return;
            }

            if (response.Location != null)
            {
                // An http page moved to https: the client asks again on the secure endpoint.
                context.Response.Headers["Garbevia-Event-Type"] = "SecureClientConnection";
                context.Response.Headers["Content-Location"] = response.Location.AbsoluteUri;
                context.Response.Headers["Garbevia-Page-Id"] = body.PageId.ToString();
                await Status(context, 200);
                return;
            }
            if (response.Status == 401)
            {
                string wrong;
                m_credentials.TryRemove(deviceId + " " + last.Url.Host, out wrong);
                EventHeaders(context, Remember(new PageRecord { DeviceId = deviceId, Waiting = "auth", Request = last, Url = response.Url }), response.Url);
                await Status(context, 401);
                return;
            }
            if (response.Status < 200 || response.Status > 299)
            {
                await Status(context, response.Status);
                return;
            }

            bool html = response.ContentType == "text/html" || response.ContentType == "application/xhtml+xml";
            bool text = response.ContentType == "text/plain";
            bool image = response.ContentType.StartsWith("image/");
            string name = Path.GetFileName(response.Url.LocalPath);
            if ((response.ContentDisposition ?? "").StartsWith("attachment") || !(html || text || image))
            {
                System.Net.Http.Headers.ContentDispositionHeaderValue disposition;
                if (System.Net.Http.Headers.ContentDispositionHeaderValue.TryParse(response.ContentDisposition, out disposition) && disposition.FileName != null)
                {
                    name = disposition.FileName.Trim('"');
                }
                EventHeaders(context, Remember(new PageRecord { DeviceId = deviceId, Waiting = "download", Request = last, Url = response.Url }), response.Url);
                context.Response.Headers["Garbevia-Event-Type"] = "ovi-download";
                context.Response.Headers["Content-Disposition"] = "attachment; filename=\"" + (name.Length > 0 ? name : "download") + "\"";
                context.Response.Headers["Content-Location"] = response.Url.AbsoluteUri;
                await Status(context, 200);
                return;
            }

            string document = Encoding.UTF8.GetString(response.Body);
            if (image)
            {
                document = "<html><head><title>" + WebUtility.HtmlEncode(name) + "</title></head><body><img src=\"" + WebUtility.HtmlEncode(response.Url.AbsoluteUri) + "\" alt=\"\"/></body></html>";
            }
            else if (text)
            {
                document = "<html><head><title>" + WebUtility.HtmlEncode(name) + "</title></head><body><pre>" + WebUtility.HtmlEncode(document) + "</pre></body></html>";
            }
            await Render(context, deviceId, body, response.Url, document, new List<string>(), language);
        }

        private async Task Download(HttpContext context, string deviceId, Uri url)
        {
            try
            {
                OriginFetcher.Response response = await m_servers.Fetcher.Follow(new OriginFetcher.Request { Url = url }, r => Prepare(deviceId, r), false);
                if (response.Status != 200)
                {
                    await Status(context, response.Status);
                    return;
                }
                await Servers.Reply(context, 200, response.ContentType.Length > 0 ? response.ContentType : "application/octet-stream", response.Body);
            }
            catch (OriginFetcher.BadCertificateException)
            {
                await Status(context, 621);
            }
            catch (Exception e) when (e is OriginFetcher.UnmappedHostException || e is HttpRequestException || e is TaskCanceledException)
            {
                await Status(context, 502);
            }
        }

        private async Task<string> LoadScript(string deviceId, Uri url)
        {
            try
            {
                OriginFetcher.Response response = await m_servers.Fetcher.Follow(new OriginFetcher.Request { Url = url }, r => Prepare(deviceId, r), false);
                return response.Status == 200 ? Encoding.UTF8.GetString(response.Body) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Runs the page's scripts with the answers given so far; answers a dialog, or sends the page as chunks.
        /// </summary>
        private async Task Render(HttpContext context, string deviceId, Body body, Uri url, string html, List<string> answers, string language = null)
        {
            PageScripts.Outcome outcome = await PageScripts.Run(url, html, answers, src => LoadScript(deviceId, src));
            if (language != null && outcome.DialogKind == null && outcome.Document.Body != null)
            {
                outcome.Document.Body.SetAttribute("lang", language);
                foreach (IText text in outcome.Document.Body.Descendants<IText>().Where(t => t.Data.Trim().Length > 0).ToList())
                {
                    text.Data = "[" + language + "] " + text.Data.Trim();
                }
            }
            if (outcome.DialogKind != null)
            {
                PageRecord waiting = new PageRecord { DeviceId = deviceId, Waiting = outcome.DialogKind, Url = url, Html = html, Answers = answers };
                EventHeaders(context, Remember(waiting), url);
                context.Response.Headers["Garbevia-Event-Type"] = outcome.DialogKind == "alert" ? "JSAlert" : outcome.DialogKind == "confirm" ? "JSConfirm" : "JSPrompt";
                await Servers.Reply(context, 200, "text/plain; charset=utf-8", outcome.DialogMessage);
                return;
            }

            Dv2xhtml.Result page = Dv2xhtml.Convert(outcome.Document, url);
            int pageId = Remember(new PageRecord { DeviceId = deviceId, Url = url, Targets = page.Targets });
            byte[] document = Encoding.UTF8.GetBytes(page.Document);
            // What the page costs without the proxy: the origin document, then also its images as they came (sent at the end).
            long original = Encoding.UTF8.GetByteCount(html);
            byte[] sent = document;
            if (document.Length > 1024)
            {
                using (MemoryStream compressed = new MemoryStream())
                {
                    using (GZipStream gzip = new GZipStream(compressed, CompressionLevel.Optimal, true))
                    {
                        gzip.Write(document, 0, document.Length);
                    }
                    sent = compressed.ToArray();
                }
            }

            context.Response.StatusCode = 200;
            context.Response.ContentType = "application/octet-stream";
            context.Response.Headers["Content-Location"] = url.AbsoluteUri;
            context.Response.Headers["X-NOV-Docsize"] = original.ToString();
            EventHeaders(context, pageId, url);

            Stream output = context.Response.Body;
            await WriteChunk(output,
                "Content-Type: dv2xhtml\r\n"
                + (sent != document ? "Content-Encoding: gzip\r\n" : "")
                + "Content-Length: " + sent.Length + "\r\n"
                + "Garbevia-Content-Length: " + document.Length + "\r\n"
                + "Content-Location: " + url.AbsoluteUri + "\r\n"
                + "Total-Images: " + page.Images.Count + "\r\n"
                + "X-NOV-Docsize: " + original + "\r\n", sent);
            await output.FlushAsync();

            for (int i = 0; i < page.Images.Count; i++)
            {
                byte[] data = null;
                try
                {
                    OriginFetcher.Response image = await m_servers.Fetcher.Follow(new OriginFetcher.Request { Url = page.Images[i], Referer = url.AbsoluteUri }, r => Prepare(deviceId, r), false);
                    if (image.Status == 200)
                    {
                        data = image.Body;
                    }
                }
                catch (Exception)
                {
                }
                if (data == null)
                {
                    continue;
                }
                original += data.Length;

                try
                {
                    if (body.ImageQuality == 0)
                    {
                        await WriteChunk(output, "Garbevia-Image-Index: " + i + "\r\nGarbevia-Image-Converted-To-Color: " + Pictures.AverageColor(data) + "\r\n", null);
                    }
                    else
                    {
                        string type;
                        byte[] converted = Pictures.ForQuality(data, body.ImageQuality, out type);
                        await WriteChunk(output,
                            "Content-Type: " + type + "\r\nContent-Length: " + converted.Length + "\r\nGarbevia-Image-Index: " + i
                            + "\r\nContent-Location: " + page.Images[i].AbsoluteUri + "\r\n", converted);
                    }
                }
                catch (SixLabors.ImageSharp.ImageFormatException)
                {
                    // Not an image the proxy can read: the placeholder stays empty.
                }
                await output.FlushAsync();
            }
            await WriteChunk(output, "Content-Type: Done\r\nX-NOV-Docsize: " + original + "\r\n", null);
        }

        /// <summary>The address without wasp-translate=auto-LANG and wasp-lang; language is LANG (null: no translation asked).</summary>
        private static Uri StripTranslate(Uri target, out string language)
        {
            language = null;
            List<string> kept = new List<string>();
            foreach (string pair in target.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                if (pair.StartsWith("wasp-translate=auto-"))
                {
                    language = Uri.UnescapeDataString(pair.Substring("wasp-translate=auto-".Length));
                }
                else if (!pair.StartsWith("wasp-lang="))
                {
                    kept.Add(pair);
                }
            }
            return language == null ? target : new UriBuilder(target) { Query = string.Join("&", kept) }.Uri;
        }

        private static async Task WriteChunk(Stream output, string headers, byte[] data)
        {
            byte[] head = Encoding.ASCII.GetBytes(headers + "\r\n");
            await output.WriteAsync(head, 0, head.Length);
            if (data != null)
            {
                await output.WriteAsync(data, 0, data.Length);
            }
        }
    }
}
