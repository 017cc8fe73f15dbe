// Stand-in for the WASP API server: the start page package (a ZIP built from data/startpage/), the black/white lists
// (data/bwlists/), magazine feeds read from the sites' RSS, smart text results from the part of the site index each
// service searches, the update manager (versions in data/update/versions.txt, test devices kept in the data folder) and
// the upload of a file into the SkyDrive folder after the sign-in service has accepted the user's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Microsoft.AspNetCore.Http;

namespace StubServers
{
    internal class Wasp
    {
        private static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private static readonly HttpClient SignInClient = new HttpClient();
        // The largest feed picture sent inline in the magazine's reply.
        private const int InlinePictureLimit = 8192;

        private readonly Servers m_servers;
        private readonly string m_testDevicesFile;
        private readonly object m_testDevicesLock = new object();

        public Wasp(Servers servers)
        {
            m_servers = servers;
            m_testDevicesFile = Path.Combine(servers.DataFolder, "testdevices.txt");
        }

        public async Task Handle(HttpContext context)
        {
            string path = (context.Request.Path.Value ?? "").TrimEnd('/');
            switch (path)
            {
                case "/startpage/wp":
                    await StartPage(context);
                    break;
                case "/api/json/getBWList":
                    await BlackWhiteList(context);
                    break;
                case "/api/xml/tag/wp.loadMagazine":
                    await LoadMagazine(context);
                    break;
                case "/api/picture":
                    await Picture(context);
                    break;
                case "/api/xml/tag/wp.queryMagazine":
                    await QueryMagazine(context);
                    break;
                case "/api/xml/tag/wp.getSmartText":
                    await SmartText(context);
                    break;
                case "/api/xml/tag/wp.updateManagerCheckForUpdate":
                case "/api/xml/tag/wp.updateManagerSetAsTestDevice":
                    await UpdateManager(context, path.Substring("/api/xml/tag/".Length));
                    break;
                case "/api/xml/tag/wp.doProxyDownloadToSkyDrive":
                    await SkyDrive(context);
                    break;
                default:
                    await Servers.Reply(context, 404, "text/plain", "Not Found");
                    break;
            }
        }

        private static Task ReplyXml(HttpContext context, XElement root)
        {
            return Servers.Reply(context, 200, "text/xml; charset=utf-8", root.ToString(SaveOptions.DisableFormatting));
        }

        private static string GZipBase64(string text)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream gzip = new GZipStream(output, CompressionLevel.Optimal, true))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        #region Start page and lists

        private async Task StartPage(HttpContext context)
        {
            string folder = Path.Combine(m_servers.ContentFolder, "startpage");
            byte[] json = await File.ReadAllBytesAsync(Path.Combine(folder, "startpage.json"));
            using (JsonDocument tiles = JsonDocument.Parse(json))
            using (MemoryStream zip = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                {
                    AddEntry(archive, "startpage.json", json);
                    HashSet<string> added = new HashSet<string>();
                    foreach (JsonElement tile in tiles.RootElement.EnumerateArray())
                    {
                        string image = Text(tile, "image_url");
                        if (string.IsNullOrEmpty(image) || !added.Add(image))
                        {
                            continue;
                        }
                        string file = Path.Combine(folder, Path.GetFileName(image));
                        byte[] data = File.Exists(file)
                            ? await File.ReadAllBytesAsync(file)
                            : Pictures.Render(image, int.Parse(Text(tile, "image_width")), int.Parse(Text(tile, "image_height")), image.EndsWith(".jpg"));
                        AddEntry(archive, image, data);
                    }
                }
                await Servers.Reply(context, 200, "application/zip", zip.ToArray());
            }
        }

        private static string Text(JsonElement element, string name)
        {
            JsonElement value;
            if (!element.TryGetProperty(name, out value))
            {
                return null;
            }
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
        }

        private static void AddEntry(ZipArchive archive, string name, byte[] data)
        {
            using (Stream entry = archive.CreateEntry(name).Open())
            {
                entry.Write(data, 0, data.Length);
            }
        }

        private async Task BlackWhiteList(HttpContext context)
        {
            string listId = context.Request.Query["listId"].ToString();
            string file = Path.Combine(m_servers.ContentFolder, "bwlists", listId + ".json");
            if (!Regex.IsMatch(listId, "^[A-Za-z0-9-]+$") || !File.Exists(file))
            {
                await Servers.Reply(context, 404, "text/plain", "Not Found");
                return;
            }
            // The whole list, unless the client has it already (it sends the Last-Modified it has).
            string lastModified = File.GetLastWriteTimeUtc(file).ToString("R");
            if (context.Request.Headers["X-Last-Modified"] == lastModified)
            {
                context.Response.StatusCode = 304;
                return;
            }
            context.Response.Headers.LastModified = lastModified;
            await Servers.Reply(context, 200, "application/json", await File.ReadAllBytesAsync(file));
        }

        #endregion

        #region Magazine

        /// <summary>
        /// Finds a site's RSS feed: the URL itself is a feed, or its page names one with link rel="alternate".
        /// </summary>
        private async Task<Tuple<Uri, XDocument>> FindFeed(string siteUrl)
        {
            Uri site;
            if (!Uri.TryCreate(siteUrl, UriKind.Absolute, out site))
            {
                return null;
            }
            try
            {
                OriginFetcher.Response page = await m_servers.Fetcher.Follow(new OriginFetcher.Request { Url = site }, null, false);
                if (page.Status != 200)
                {
                    return null;
                }
                XDocument rss = ParseRss(page.Body);
                if (rss != null)
                {
                    return Tuple.Create(page.Url, rss);
                }
                IDocument html = new HtmlParser().ParseDocument(Encoding.UTF8.GetString(page.Body));
                IElement link = html.QuerySelectorAll("link[rel~=alternate][href]")
                    .FirstOrDefault(l => (l.GetAttribute("type") ?? "").Contains("rss"));
                if (link == null)
                {
                    return null;
                }
                OriginFetcher.Response feed = await m_servers.Fetcher.Follow(new OriginFetcher.Request { Url = new Uri(page.Url, link.GetAttribute("href")) }, null, false);
                rss = feed.Status == 200 ? ParseRss(feed.Body) : null;
                return rss != null ? Tuple.Create(feed.Url, rss) : null;
            }
            catch (Exception e) when (e is HttpRequestException || e is OriginFetcher.UnmappedHostException || e is OriginFetcher.BadCertificateException)
            {
                return null;
            }
        }

        private static XDocument ParseRss(byte[] data)
        {
            try
            {
                XDocument document = XDocument.Parse(Encoding.UTF8.GetString(data).TrimStart('\uFEFF'));
                return document.Root.Name.LocalName == "rss" && document.Root.Element("channel") != null ? document : null;
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }

        private async Task LoadMagazine(HttpContext context)
        {
            Tuple<Uri, XDocument> feed = await FindFeed(context.Request.Query["url"].ToString());
            if (feed == null)
            {
                await ReplyXml(context, new XElement("wasp", new XElement("response", new XElement("result", "401"))));
                return;
            }

            int number;
            if (!int.TryParse(context.Request.Query["number"], out number) || number <= 0)
            {
                number = int.MaxValue;
            }
            XElement rssChannel = feed.Item2.Root.Element("channel");
            XElement channel = new XElement("channel",
                new XAttribute("title", (string)rssChannel.Element("title") ?? feed.Item1.Host),
                new XAttribute("url", feed.Item1.AbsoluteUri));
            foreach (XElement item in rssChannel.Elements("item").Take(number))
            {
                string description = (string)item.Element("description") ?? "";
                IDocument summary = new HtmlParser().ParseDocument(description);
                XElement entry = new XElement("feed",
                    new XElement("title", ((string)item.Element("title") ?? "").Trim()),
                    new XElement("summary", Regex.Replace(summary.Body.TextContent, @"\s+", " ").Trim()),
                    new XElement("link", ((string)item.Element("link") ?? "").Trim()));

                // The item's picture: an image enclosure, else the first image of its description; sent inline, or, when
                // it is too big for that or could not be fetched, as its address at the picture service for the phone to fetch.
                XElement enclosure = item.Elements("enclosure").FirstOrDefault(e => ((string)e.Attribute("type") ?? "").StartsWith("image/"));
                IElement img = summary.QuerySelector("img[src]");
                string imageUrl = enclosure != null ? (string)enclosure.Attribute("url") : img != null ? img.GetAttribute("src") : null;
                byte[] image = imageUrl != null ? await FetchImage(new Uri(feed.Item1, imageUrl)) : null;
                if (image != null && image.Length <= InlinePictureLimit)
                {
                    entry.Add(new XElement("image", Convert.ToBase64String(image)));
                }
                else if (imageUrl != null)
                {
                    entry.Add(new XElement("image", new XAttribute("url", context.Request.Scheme + "://" + context.Request.Host + "/api/picture?url="
                        + Uri.EscapeDataString(new Uri(feed.Item1, imageUrl).AbsoluteUri))));
                }
                channel.Add(entry);
            }

            await ReplyXml(context, new XElement("wasp", new XElement("response", new XElement("xml", GZipBase64(channel.ToString(SaveOptions.DisableFormatting))))));
        }

        private async Task<byte[]> FetchImage(Uri url)
        {
            try
            {
                OriginFetcher.Response response = await m_servers.Fetcher.Follow(new OriginFetcher.Request { Url = url }, null, false);
                string type;
                return response.Status == 200 ? Pictures.ForQuality(response.Body, 6, out type) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>A feed picture that the magazine sent by its address (404 when it cannot be fetched).</summary>
        private async Task Picture(HttpContext context)
        {
            Uri url;
            byte[] image = Uri.TryCreate(context.Request.Query["url"], UriKind.Absolute, out url) ? await FetchImage(url) : null;
            await Servers.Reply(context, image != null ? 200 : 404, image != null ? "image/jpeg" : "text/plain", image ?? Encoding.UTF8.GetBytes("Not Found"));
        }

        private async Task QueryMagazine(HttpContext context)
        {
            Tuple<Uri, XDocument> feed = await FindFeed(context.Request.Query["url"].ToString());
            XElement response = feed == null
                ? new XElement("response", new XElement("result", "401"))
                : new XElement("response", new XElement("channel", new XAttribute("url", feed.Item1.AbsoluteUri)));
            await ReplyXml(context, new XElement("wasp", response));
        }

        #endregion

        #region Smart text

        private async Task SmartText(HttpContext context)
        {
            string text = context.Request.Query["text"].ToString();
            string service = context.Request.Query["service"].ToString();
            string[] sites;
            ServerSettings.SmartTextSites.TryGetValue(service, out sites);
            List<SiteIndex.Entry> results = m_servers.Index.Search(text, 8, sites);

            XElement list = new XElement(Xaml + "ListBox");
            if (results.Count == 0)
            {
                list.Add(new XElement(Xaml + "TextBlock", new XAttribute("Text", "No " + service + " results for \"" + text + "\""), new XAttribute("TextWrapping", "Wrap")));
            }
            for (int i = 0; i < results.Count; i++)
            {
                list.Add(new XElement(Xaml + "StackPanel",
                    new XAttribute("Name", "SmartTextResult" + i), new XAttribute("Tag", results[i].Url),
                    new XAttribute("Background", "Transparent"), new XAttribute("Orientation", "Horizontal"), new XAttribute("Margin", "0,0,0,18"),
                    new XElement(Xaml + "Image",
                        new XAttribute("Name", "SmartTextImage" + i), new XAttribute("Tag", Convert.ToBase64String(Pictures.Render(results[i].Host, 48, 48, false))),
                        new XAttribute("Width", "48"), new XAttribute("Height", "48"), new XAttribute("Margin", "0,0,12,0")),
                    new XElement(Xaml + "StackPanel",
                        new XElement(Xaml + "TextBlock", new XAttribute("Text", results[i].Title), new XAttribute("FontSize", "28"), new XAttribute("TextWrapping", "Wrap")),
                        new XElement(Xaml + "TextBlock", new XAttribute("Text", SiteIndex.Snippet(results[i], text)), new XAttribute("TextWrapping", "Wrap")))));
            }

            XElement wasp = new XElement("wasp", new XAttribute("api", "0.1.0"), new XAttribute("state", "ok"),
                new XElement("response", new XAttribute("state", "ok"), new XElement("XAML", GZipBase64(list.ToString(SaveOptions.DisableFormatting)))));
            await ReplyXml(context, wasp);
        }

        #endregion

        #region Update manager

        private async Task UpdateManager(HttpContext context, string api)
        {
            string device = context.Request.Query["wpdui"].ToString();
            string now = context.Request.Query["now"].ToString();
            XElement response = new XElement("response");
            int result = 0;

            if (string.IsNullOrEmpty(device) || string.IsNullOrEmpty(now) || now != context.Request.Headers["x-elvelix-now"].ToString())
            {
                result = 1;
            }
            else if (api == "wp.updateManagerSetAsTestDevice")
            {
                lock (m_testDevicesLock)
                {
                    HashSet<string> devices = ReadTestDevices();
                    if (context.Request.Query["v"] == "true")
                    {
                        devices.Add(device);
                    }
                    else
                    {
                        devices.Remove(device);
                    }
                    File.WriteAllLines(m_testDevicesFile, devices);
                }
            }
            else
            {
                Match version = Regex.Match(context.Request.Headers.UserAgent.ToString(), @"NokiaElvelix/([0-9.]+)");
                Version current;
                if (!version.Success || !Version.TryParse(version.Groups[1].Value, out current))
                {
                    result = 1;
                }
                else
                {
                    bool test;
                    lock (m_testDevicesLock)
                    {
                        test = ReadTestDevices().Contains(device);
                    }
                    Version offered = Version.Parse(ReadVersions()[test ? "test" : "release"]);
                    response.Add(new XElement("updateAvailable", offered > current ? "true" : "false"));
                }
            }

            response.AddFirst(new XElement("result", result));
            await ReplyXml(context, new XElement("wasp", new XElement("api", new XAttribute("destination", api)), response));
        }

        private HashSet<string> ReadTestDevices()
        {
            return File.Exists(m_testDevicesFile) ? new HashSet<string>(File.ReadAllLines(m_testDevicesFile).Where(l => l.Length > 0)) : new HashSet<string>();
        }

        private Dictionary<string, string> ReadVersions()
        {
            return File.ReadAllLines(Path.Combine(m_servers.ContentFolder, "update", "versions.txt"))
                .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1]);
        }

        #endregion

        #region SkyDrive

        private async Task SkyDrive(HttpContext context)
        {
            string result = "101";
            long transferred = 0;

            // The code is checked with the sign-in service, as a client exchanges it for an access token.
            string code = context.Request.Query["ac"].ToString();
            FormUrlEncodedContent exchange = new FormUrlEncodedContent(new Dictionary<string, string> { { "grant_type", "authorization_code" }, { "code", code } });
            HttpResponseMessage signIn = await SignInClient.PostAsync("http://127.0.0.1:" + m_servers.SignInPort + "/oauth20_token.srf", exchange);
            Uri location;
            if (!signIn.IsSuccessStatusCode)
            {
                result = "401";
            }
            else if (!Uri.TryCreate(context.Request.Query["cl"].ToString(), UriKind.Absolute, out location))
            {
                result = "400";
            }
            else
            {
                try
                {
                    OriginFetcher.Response file = await m_servers.Fetcher.Follow(new OriginFetcher.Request { Url = location }, null, false);
                    if (file.Status != 200)
                    {
                        result = file.Status.ToString();
                    }
                    else
                    {
                        string name = Path.GetFileName(context.Request.Query["fn"].ToString());
                        if (name.Length == 0)
                        {
                            name = Path.GetFileName(file.Url.LocalPath);
                        }
                        name = string.Concat((name.Length > 0 ? name : "download").Split(Path.GetInvalidFileNameChars()));
                        // The file is written only to a local folder, replacing any file with the
                        // same name, and the access token from the exchange above is discarded, so
                        // nothing is sent to SkyDrive.
                        await File.WriteAllBytesAsync(Path.Combine(m_servers.SkyDriveFolder, name), file.Body);
                        transferred = file.Body.Length;
                    }
                }
                catch (Exception)
                {
                    result = "502";
                }
            }

            XElement response = new XElement("response", new XElement("result", result));
            if (result == "101")
            {
                response.Add(new XElement("dataTransfered", transferred));
            }
            await ReplyXml(context, new XElement("wasp", response));
        }

        #endregion
    }
}
