/*
 * Drives the app's network clients against the local servers in the shared fixture: the start-page
 * manager, the domain block list, the magazine feed transport, the smart-text search, the update
 * manager, the upload through the proxy, the device-ID handshake and the user-agent proxy. Each
 * test wires a client's events to Seen, which appends a label to m_seen. Answer then notes the
 * list's length, starts one request, pumps the dispatcher until a new label appears and returns
 * that label. Handshake supplies a fresh id, key and time for tests that need device credentials.
 * Serve, Whole and Chunked hand-build raw HTTP replies, so tests can check chunked bodies, empty
 * or broken replies and answers that overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Nokia.Browsing.Services.Controls.Elvelix;
using Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.UserAgent;
using Nokia.Browsing.Services.Controls.Elvelix.Nwt;
using StubServers;
using Xunit;

namespace Elvelix.Tests
{
    /// <summary>
    /// The network clients of 002 and 003, set up as the app's call sites set them up, against the local servers.
    /// </summary>
    [Collection("Servers")]
    public class ServerClientTests
    {
        /// <summary>
        /// Fifteen seconds bounds every Wait, so a client that never reports fails its assertion
        /// instead of hanging the run.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Tests build page, feed and article addresses from this origin, for example Site +
        /// "news/feed.xml" for the feed the magazine test expects.
        /// </summary>
        private const string Site = "http://www.example.com/";
        private readonly ServersFixture m_fixture;
        private readonly Servers m_servers;
        /// <summary>
        /// Plain-TCP endpoint of the fixture's m_wasp server on loopback; a client given it talks
        /// to the real local server, while a test can swap in an endpoint from Serve instead.
        /// </summary>
        private readonly DnsEndPoint m_wasp;
        /// <summary>
        /// One connection manager, handed to every client a test builds, including the one inside
        /// Handshake.
        /// </summary>
        private readonly ConnectionManager.ConnectionManager m_connectionManager = new ConnectionManager.ConnectionManager();
        /// <summary>
        /// Event log for the running test; callbacks append through Seen, and Wait conditions and
        /// assertions read it.
        /// </summary>
        private readonly List<string> m_seen = new List<string>();

        public ServerClientTests(ServersFixture fixture)
        {
            m_fixture = fixture;
            m_servers = fixture.Servers;
            m_wasp = new DnsEndPoint("127.0.0.1", m_servers.WaspPort);
        }

        /// <summary>
        /// Pumping the dispatcher lets callbacks that are posted to the UI thread run; the result
        /// is false if the condition is still unmet after Timeout.
        /// </summary>
        private static bool Wait(Func<bool> condition)
        {
            return Deployment.Current.Dispatcher.PumpUntil(condition, Timeout);
        }

        private void Seen(string what)
        {
            // Callbacks can arrive on thread-pool threads (Serve keeps its own threads so that
            // they can), so two reports at once must not both write the list unguarded.
            lock (m_seen)
            {
                m_seen.Add(what);
            }
        }

        /// <summary>Starts a request and waits until its client has reported one more event.</summary>
        private string Answer(Action start)
        {
            // The length is taken before start runs, so an event raised during start itself still
            // counts as the answer.
            int count = m_seen.Count;
            start();
            // On timeout the message lists every label seen so far, which shows which event did
            // come instead.
            Assert.True(Wait(() => m_seen.Count > count), "no answer after: " + string.Join(", ", m_seen));
            // This returns the first new label, not the latest one: with two entries already
            // logged, a "success" raised by start is m_seen[2] even if more follow.
            return m_seen[count];
        }

        /// <summary>The device-ID handshake as SettingsPrivacyPage runs it: { id, key, UTC }.</summary>
        private string[] Handshake()
        {
            // Slot 0 holds the id, slot 1 the key and slot 2 the UTC value; each is filled by its
            // own event.
            string[] device = new string[3];
            SecureTokenUpdater updater = new SecureTokenUpdater(new DnsEndPoint("127.0.0.1", m_servers.AcaPort),
                new DnsEndPoint("127.0.0.1", m_servers.AcaSecurePort), m_connectionManager);
            updater.NewDeviceId += (s, data) => device[0] = data;
            updater.NewDeviceKey += (s, data) => device[1] = data;
            updater.NewDeviceUTC += (s, data) => device[2] = data;
            updater.NewDeviceUpdateComplete += (s, data) => Seen("complete");
            // Only NewDeviceUpdateComplete calls Seen, so "complete" is the sole label, and it
            // fires after the id, key and UTC events have set their slots.
            Assert.Equal("complete", Answer(updater.requestSecureToken));
            return device;
        }

        /// <summary>
        /// A server of the test's own on a port of its own: once it has taken the given number of requests, it answers each
        /// with the pieces that answer gives for its request line, a moment apart, and closes the connection. It runs on
        /// threads of its own, so that the clients' callbacks have the thread pool.
        /// </summary>
        private static DnsEndPoint Serve(int requests, Func<string, IEnumerable<byte[]>> answer)
        {
            // Port 0 makes the system choose a free port; the returned endpoint reads the chosen
            // port back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // The listener starts before Serve returns, so a client that connects at once is
            // queued rather than refused.
            listener.Start();
            new Thread(() =>
            {
                List<Tuple<TcpClient, string>> taken = new List<Tuple<TcpClient, string>>();
                // All requests are accepted before any answer is sent; with requests = 2 both
                // clients are in flight together, which the overlap tests depend on.
                for (int i = 0; i < requests; i++)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    StringBuilder head = new StringBuilder();
                    // The head is read one byte at a time until its blank line; any request body
                    // stays unread.
                    while (!head.ToString().EndsWith("\r\n\r\n"))
                    {
                        head.Append((char)client.GetStream().ReadByte());
                    }
                    // Only the request line is kept, such as "GET /path HTTP/1.1", and answer
                    // picks its pieces from it.
                    taken.Add(Tuple.Create(client, head.ToString().Split('\r')[0]));
                }
                // After the last accept the port is closed, so a further connection to it is
                // refused.
                listener.Stop();
                foreach (Tuple<TcpClient, string> request in taken)
                {
                    // Each answer runs on its own thread, so an answer that blocks partway, as
                    // PierHeld does, does not hold back the others.
                    new Thread(() =>
                    {
                        // Disposing the client closes the connection after the last piece, which
                        // ends a reply sent with Connection: close; an answer with no pieces gives
                        // a closed connection and no reply.
                        using (request.Item1)
                        {
                            foreach (byte[] piece in answer(request.Item2))
                            {
                                request.Item1.GetStream().Write(piece, 0, piece.Length);
                                // A 20 ms gap between pieces keeps them as separate writes, so the
                                // client reads the reply in more than one piece.
                                Thread.Sleep(20);
                            }
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return new DnsEndPoint("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        }

        /// <summary>A 200 answer with its Content-Length.</summary>
        private static IEnumerable<byte[]> Whole(byte[] body)
        {
            // Content-Length counts bytes of the body, so a 5-byte body gets "Content-Length: 5".
            yield return Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            yield return body;
        }

        /// <summary>A 200 answer without a Content-Length, as a server that streams it sends it: in chunks of 100 bytes.</summary>
        private static IEnumerable<byte[]> Chunked(byte[] body)
        {
            yield return Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\nConnection: close\r\n\r\n");
            // Each chunk is its size in hex, CRLF, up to 100 bytes, CRLF; a 250-byte body gives
            // chunks "64", "64" and "32", that is 100, 100 and 50 bytes.
            for (int i = 0; i < body.Length; i += 100)
            {
                int size = Math.Min(100, body.Length - i);
                yield return Encoding.ASCII.GetBytes(size.ToString("x") + "\r\n").Concat(body.Skip(i).Take(size)).Concat(Encoding.ASCII.GetBytes("\r\n")).ToArray();
            }
            // The zero-size chunk ends the body, with no trailers after it.
            yield return Encoding.ASCII.GetBytes("0\r\n\r\n");
        }

        /// <summary>What the WASP answers to a smart text search.</summary>
        private byte[] SmartTextAnswer(string text)
        {
            using (HttpClient client = new HttpClient())
            {
                // The real answer is fetched first so that Serve can replay it byte for byte under
                // a different framing; the search text is escaped into the query, and .Result
                // blocks until the bytes arrive.
                return client.GetByteArrayAsync("http://127.0.0.1:" + m_servers.WaspPort + "/api/xml/tag/wp.getSmartText/?text=" + Uri.EscapeDataString(text) + "&service=bing").Result;
            }
        }

        [Fact]
        public void StartPageManagerDeliversThePackage()
        {
            StartPageManager manager = new StartPageManager(m_connectionManager);
            manager.NwtServerTcp = m_wasp;
            manager.NwtServerSsl = new DnsEndPoint("127.0.0.1", m_servers.WaspSecurePort);
            manager.DeviceId = "";
            byte[] package = null;
            // The handler keeps the latest package, so each success overwrites the one before it.
            manager.Success += (s, e) => { package = e.StartPagePackageData; Seen("success"); };
            manager.Failed += (s, e) => Seen("failed");
            Assert.Equal("success", Answer(manager.GetStartPagePackage));
            Assert.NotEmpty(package);

            // Sent without a Content-Length, the package comes whole as well.
            byte[] first = package;
            manager.NwtServerTcp = Serve(1, request => Chunked(first));
            Assert.Equal("success", Answer(manager.GetStartPagePackage));
            // Byte arrays compare element by element here, so the chunked body must come back
            // whole and in order.
            Assert.Equal(first, package);
        }

        [Fact]
        public void BlacklistLoadsFromTheServerAndChecksDomains()
        {
            // Removing the stored list makes the first LoadList fetch it from the server rather
            // than read it from storage.
            using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isf.FileExists("bwlists/magazine-domain-blacklist"))
                {
                    isf.DeleteFile("bwlists/magazine-domain-blacklist");
                }
            }
            // As App.xaml.cs does at start.
            BWList list = new BWList("magazine-domain-blacklist");
            list.NwtServerTcp = m_wasp;
            list.LoadList(m_connectionManager);
            // CheckItem answers LIST_SYNC_INPROGRESS until loading ends, so polling any address
            // tells when the list is ready.
            Assert.True(Wait(() => list.CheckItem(Site) != BWList.CheckItemResult.LIST_SYNC_INPROGRESS));
            Assert.Equal(BWList.CheckItemResult.LIST_ITEM_FOUND, list.CheckItem("https://badcert.example.com/"));
            Assert.Equal(BWList.CheckItemResult.LIST_ITEM_FOUND, list.CheckItem("http://www.bing.com/search?q=pier"));
            Assert.Equal(BWList.CheckItemResult.LIST_ITEM_NOT_FOUND, list.CheckItem(Site + "news/"));
            using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // A successful load also writes the list to isolated storage under bwlists.
                Assert.True(isf.FileExists("bwlists/magazine-domain-blacklist"));
            }

            // At the next start, two days on, the server has no newer list: the stored one stays, in use and stored.
            foreach (string file in Directory.GetFiles(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "magazine-domain-blacklist", SearchOption.AllDirectories))
            {
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-2));
            }
            list = new BWList("magazine-domain-blacklist");
            list.NwtServerTcp = m_wasp;
            list.LoadList(m_connectionManager);
            Assert.True(Wait(() => list.CheckItem(Site) != BWList.CheckItemResult.LIST_SYNC_INPROGRESS));
            Assert.Equal(BWList.CheckItemResult.LIST_ITEM_FOUND, list.CheckItem("https://badcert.example.com/"));
            using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
            using (StreamReader reader = new StreamReader(isf.OpenFile("bwlists/magazine-domain-blacklist", FileMode.Open, FileAccess.Read)))
            {
                // The stored copy still holds the entry that matched the search address checked
                // earlier, so the old file was neither emptied nor replaced.
                Assert.Contains("bing", reader.ReadToEnd());
            }

            // A list sent without a Content-Length is read to its end.
            string listId = "test-list-" + Guid.NewGuid().ToString("N");
            // A string array of a leading "86400" and twenty address patterns; the doubled
            // backslashes in C# become \\. in the JSON, which decodes to the regex \. for a
            // literal dot. At around 40 bytes per pattern the body spans several 100-byte chunks.
            string json = "[\"86400\", " + string.Join(", ", Enumerable.Range(0, 20).Select(i => "\"^https?://site" + i + "\\\\.example\\\\.com/\"")) + "]";
            list = new BWList(listId);
            list.NwtServerTcp = Serve(1, request => Chunked(Encoding.UTF8.GetBytes(json)));
            list.LoadList(m_connectionManager);
            Assert.True(Wait(() => list.CheckItem(Site) != BWList.CheckItemResult.LIST_SYNC_INPROGRESS));
            // site19 is the last pattern, so it is found only if every chunk was read.
            Assert.Equal(BWList.CheckItemResult.LIST_ITEM_FOUND, list.CheckItem("http://site19.example.com/"));
        }

        [Fact]
        public void MagazineRetrievesFeedsAndChecksThem()
        {
            // Every answer from every transport is kept here, and ask returns the Feed of the
            // newest one.
            List<MagazineEventArgs> answers = new List<MagazineEventArgs>();
            // Each call builds a new transport: load true calls TryRetrieveFeeds with -1 as the
            // second argument, load false calls CheckFeedsExist with 1.
            Func<string, bool, RssFeed> ask = (url, load) =>
            {
                // As MagazinePage and WebBrowserPage set it up.
                MagazineNetworkTransport transport = new MagazineNetworkTransport(url, load ? -1 : 1, m_connectionManager);
                transport.DeviceId = "D1";
                transport.NwtServerTcp = m_wasp;
                transport.FeedsRetrieved += (s, e) => { answers.Add(e); Seen("retrieved"); };
                transport.FeedNotRetrieved += (s, e) => { answers.Add(e); Seen("not retrieved"); };
                Answer(load ? transport.TryRetrieveFeeds : transport.CheckFeedsExist);
                return answers[answers.Count - 1].Feed;
            };

            RssFeed feed = ask(Site, true);
            Assert.Equal(new[] { "retrieved" }, m_seen);
            Assert.Equal("Example News", feed.title);
            Assert.Equal(Site, feed.url);
            Assert.Equal(Site + "news/feed.xml", feed.rssUrl);
            Assert.Equal(new[] { "New pier opens", "Lighthouse tours this summer" }, feed.items.Select(i => i.title));
            Assert.Equal(new[] { "The new pier opened on Monday with a brass band.", "Guided tours of the lighthouse start in June." },
                feed.items.Select(i => i.summary));
            Assert.Equal(new[] { Site + "news/article-1.html", Site + "news/article-2.html" }, feed.items.Select(i => i.link));
            // Each item's image must be non-empty base64; Convert.FromBase64String throws on text
            // that is not base64.
            Assert.All(feed.items, i => Assert.NotEmpty(Convert.FromBase64String(i.image)));

            // In check mode the feed has a single item, and its link is the feed's own address.
            feed = ask(Site, false);
            Assert.Equal("retrieved", m_seen[1]);
            Assert.Equal(Site + "news/feed.xml", feed.rssUrl);
            Assert.Equal(Site + "news/feed.xml", feed.items.Single().link);
            // A page with no feed raises FeedNotRetrieved, and the feed it carries has null items.
            feed = ask(Site + "about.html", false);
            Assert.Equal("not retrieved", m_seen[2]);
            Assert.Null(feed.items);

            // A site address with an anchor reaches the server whole, with the number of stories asked for after it.
            MagazineNetworkTransport one = new MagazineNetworkTransport(Site + "#top", 1, m_connectionManager);
            one.DeviceId = "D1";
            one.NwtServerTcp = m_wasp;
            one.FeedsRetrieved += (s, e) => { answers.Add(e); Seen("retrieved"); };
            Assert.Equal("retrieved", Answer(one.TryRetrieveFeeds));
            Assert.Equal(new[] { "New pier opens" }, answers[answers.Count - 1].Feed.items.Select(i => i.title));

            // Three requests that fail give their places back: the next one still goes out.
            for (int i = 0; i < 3; i++)
            {
                MagazineNetworkTransport failing = new MagazineNetworkTransport(Site, 1, m_connectionManager);
                failing.DeviceId = "D1";
                // An empty sequence of pieces means the connection is accepted and then closed
                // with no reply, so each check fails.
                failing.NwtServerTcp = Serve(1, request => new byte[0][]);
                failing.FeedNotRetrieved += (s, e) => Seen("failed");
                Assert.Equal("failed", Answer(failing.CheckFeedsExist));
            }
            // A normal check after the three failures still gets the feed address back.
            Assert.Equal(Site + "news/feed.xml", ask(Site, false).rssUrl);
        }

        [Fact]
        public void SmartTextBuildsItsResultList()
        {
            // As SmartTextPage sets it up; its Success handler puts the list into the pivot item given to Get.
            SmartText smartText = new SmartText(m_connectionManager);
            smartText.DeviceId = "D1";
            smartText.NwtServerTcp = m_wasp;
            PivotItem pivotItem = new PivotItem();
            pivotItem.Tag = "bing";
            // The handler puts e.UI into the PivotItem that was passed to Get as the content
            // panel.
            smartText.Success += (s, e) => { ((PivotItem)e.ContentPanel).Content = e.UI; Seen("success"); };
            smartText.Failed += (s, e) => Seen("failed");
            smartText.ResultTapped += (s, e) => Seen("tapped " + ((StackPanel)s).Tag);
            // The pivot's tag names the search service, as it does on the page.
            Assert.Equal("success", Answer(() => smartText.Get(0, "pier", pivotItem.Tag.ToString(), pivotItem)));

            // The delivered UI is a ListBox whose StackPanel items carry each result's link in
            // Tag.
            ListBox list = Assert.IsType<ListBox>(pivotItem.Content);
            List<StackPanel> results = list.Items.OfType<StackPanel>().ToList();
            Assert.Contains(Site + "news/article-1.html", results.Select(r => (string)r.Tag));
            Assert.All(results, r => Assert.StartsWith(Site + "news/", (string)r.Tag));
            for (int i = 0; i < results.Count; i++)
            {
                // Each result has an Image named SmartTextImage plus its index, whose source must
                // be a 48-pixel-wide bitmap.
                BitmapImage icon = Assert.IsType<BitmapImage>(((Image)list.FindName("SmartTextImage" + i)).Source);
                Assert.Equal(48, icon.PixelWidth);
            }
            // A tap bubbling from the first result reaches ResultTapped with the panel as sender,
            // and so reports that panel's link.
            Assert.Equal("tapped " + results[0].Tag, Answer(() => results[0].RaiseBubbling("Tap", new GestureEventArgs())));

            // A search text with query characters reaches the server as it is.
            PivotItem other = new PivotItem();
            Assert.Equal("success", Answer(() => smartText.Get(0, "fish & chips #1", "bing", other)));
            // The text comes back unaltered in the no-results message, so "&" and "#" were not cut
            // off on the way to the server.
            Assert.Equal("No bing results for \"fish & chips #1\"", ((ListBox)other.Content).Items.OfType<TextBlock>().Single().Text);
        }

        [Fact]
        public void SmartTextAnswersEverySearch()
        {
            SmartText smartText = new SmartText(m_connectionManager);
            smartText.DeviceId = "D1";
            smartText.Success += (s, e) => { ((PivotItem)e.ContentPanel).Content = e.UI; Seen("success"); };
            smartText.Failed += (s, e) => Seen("failed");

            // Sent without a Content-Length, the results come all the same.
            PivotItem pivotItem = new PivotItem();
            // The real answer for "pier", sent in 100-byte chunks with no Content-Length.
            smartText.NwtServerTcp = Serve(1, request => Chunked(SmartTextAnswer("pier")));
            Assert.Equal("success", Answer(() => smartText.Get(0, "pier", "bing", pivotItem)));
            Assert.NotEmpty(((ListBox)pivotItem.Content).Items.OfType<StackPanel>());

            // An answer with no content, or a result list the phone cannot build, fails.
            smartText.NwtServerTcp = Serve(1, request => new[] { Encoding.ASCII.GetBytes("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n") });
            Assert.Equal("failed", Answer(() => smartText.Get(0, "pier", "bing", new PivotItem())));
            XNamespace xaml = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
            MemoryStream gzipped = new MemoryStream();
            // The gzip stream is disposed before gzipped.ToArray is read, because that flushes the
            // last compressed block.
            using (GZipStream gzip = new GZipStream(gzipped, CompressionMode.Compress))
            {
                byte[] list = Encoding.UTF8.GetBytes(new XElement(xaml + "ListBox", new XElement(xaml + "Image", new XAttribute("Name", "SmartTextImage0"))).ToString());
                gzip.Write(list, 0, list.Length);
            }
            // The reply has the wasp/response/XAML shape, but its gzipped, base64 list holds only
            // one Image named SmartTextImage0 and no results; the search must fail on it.
            byte[] untagged = Encoding.UTF8.GetBytes(new XElement("wasp", new XElement("response", new XElement("XAML", Convert.ToBase64String(gzipped.ToArray())))).ToString());
            smartText.NwtServerTcp = Serve(1, request => Whole(untagged));
            Assert.Equal("failed", Answer(() => smartText.Get(0, "pier", "bing", new PivotItem())));

            // Two searches at once (the pivot swiped on before the first answer): the second answer comes a moment after the
            // first one's head, while that is still being read, and each search gets its own results.
            byte[] pier = SmartTextAnswer("pier");
            byte[] none = SmartTextAnswer("quokka");
            ManualResetEventSlim go = new ManualResetEventSlim();
            // The pier answer sends its head, blocks until go is set, then sends the body with its
            // last 10 bytes as a separate piece.
            IEnumerable<byte[]> PierHeld()
            {
                yield return Whole(pier).First();
                go.Wait();
                yield return pier.Take(pier.Length - 10).ToArray();
                yield return pier.Skip(pier.Length - 10).ToArray();
            }
            // The 200 ms delay lets the pier head go out first, so the quokka answer arrives while
            // the pier reply is still open.
            IEnumerable<byte[]> NoneLater()
            {
                Thread.Sleep(200);
                return Whole(none);
            }
            // Both searches must be accepted before either answer is sent, and the request line,
            // which carries the search text, chooses which answer each gets.
            smartText.NwtServerTcp = Serve(2, request => request.Contains("pier") ? PierHeld() : NoneLater());
            PivotItem first = new PivotItem();
            PivotItem second = new PivotItem();
            int count = m_seen.Count;
            smartText.Get(0, "pier", "bing", first);
            smartText.Get(0, "quokka", "bing", second);
            // The first event comes while pier is still held, so it must belong to the quokka
            // search, whose pivot shows the no-results text.
            Assert.True(Wait(() => m_seen.Count > count), "no answer");
            Assert.Equal("No bing results for \"quokka\"", ((ListBox)second.Content).Items.OfType<TextBlock>().Single().Text);
            // Releasing pier lets its body finish; its results must go to the first pivot, not the
            // second.
            go.Set();
            Assert.True(Wait(() => m_seen.Count > count + 1), "no second answer");
            Assert.Equal(new[] { "success", "success" }, m_seen.Skip(count));
            Assert.NotEmpty(((ListBox)first.Content).Items.OfType<StackPanel>());
        }

        [Fact]
        public void TestDeviceIsOfferedTheTestVersion()
        {
            // As BackdoorSettingsPage sets it up; the release version is 1.0.0.0, the test version 1.1.0.0.
            Nokia.Browsing.Services.Controls.Elvelix.UserAgentString.Instance.Make("1.0.0.0");
            UpdateManager manager = new UpdateManager();
            manager.NwtServerTcp = m_wasp;
            manager.NwtServerSsl = new DnsEndPoint("127.0.0.1", m_servers.WaspSecurePort);
            manager.DeviceId = "D1";
            manager.Success += (s, e) => Seen(e.EventType == UpdateManagerEventArgs.EVENTTYPE_UPDATE_AVAILABLE ? "update" : "no update");
            manager.Failed += (s, e) => Seen("failed");
            manager.TestDeviceRegisterSuccess += (s, e) => Seen("test device");
            manager.TestDeviceRegisterFailed += (s, e) => Seen("test device failed");

            // Registering, checking, unregistering and checking again: the update answer flips
            // with the test-device setting.
            Assert.Equal("test device", Answer(() => manager.SetAsTestDevice(true)));
            Assert.Equal("update", Answer(manager.CheckForUpdate));
            Assert.Equal("test device", Answer(() => manager.SetAsTestDevice(false)));
            Assert.Equal("no update", Answer(manager.CheckForUpdate));

            // Both asked before either answer has come: each answer goes to its own request.
            manager.NwtServerTcp = Serve(2, request => Whole(Encoding.UTF8.GetBytes(request.Contains("SetAsTestDevice")
                ? "<wasp><api destination=\"wp.updateManagerSetAsTestDevice\"/><response><result>0</result></response></wasp>"
                : "<wasp><api destination=\"wp.updateManagerCheckForUpdate\"/><response><result>0</result><updateAvailable>true</updateAvailable></response></wasp>")));
            int count = m_seen.Count;
            manager.SetAsTestDevice(true);
            manager.CheckForUpdate();
            Assert.True(Wait(() => m_seen.Count >= count + 2), string.Join(", ", m_seen));
            // The two events may arrive in either order, so they are sorted before comparing.
            Assert.Equal(new[] { "test device", "update" }, m_seen.Skip(count).OrderBy(e => e));
        }

        [Fact]
        public void SkyDriveUploadFailsWithAnUnknownCodeAndSavesWithAGivenOne()
        {
            // As WebBrowserPage sets it up once the sign-in page has given a code; this one was never given.
            WindowsLive windowsLive = new WindowsLive(m_connectionManager);
            windowsLive.DeviceId = "D1";
            windowsLive.NwtServerTcp = m_wasp;
            windowsLive.Success += (s, e) => Seen("success");
            windowsLive.Failed += (s, e) => Seen("failed");
            // The same client is used for the failing call and for the later one that succeeds.
            Assert.Equal("failed", Answer(() => windowsLive.ProxyDownloadToSkyDrive(0, new DnsEndPoint("127.0.0.1", m_servers.AcaPort),
                "never-given", "D1", 0, Site + "files/notes.txt", "notes.txt")));

            // Then, on the same one, with a code the sign-in service gave, under a name with query characters.
            string code;
            // Redirects are not followed, so the sign-in reply's Location header can be read, and
            // the code is taken from its query after "?code=".
            using (HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                code = client.GetAsync("http://127.0.0.1:" + m_servers.SignInPort + "/oauth20_authorize.srf?client_id=test&response_type=code&redirect_uri="
                    + Uri.EscapeDataString(Site)).Result.Headers.Location.Query.Substring("?code=".Length);
            }
            // Any file left from an earlier run is deleted, so the read below shows this upload;
            // the name holds "&" and "+".
            string saved = Path.Combine(m_servers.SkyDriveFolder, "notes & more+1.txt");
            File.Delete(saved);
            Assert.Equal("success", Answer(() => windowsLive.ProxyDownloadToSkyDrive(0, new DnsEndPoint("127.0.0.1", m_servers.AcaPort),
                code, "D1", 0, Site + "files/notes.txt", "notes & more+1.txt")));
            // The saved file holds the origin's notes file, so the body went to the upload under
            // the full name.
            Assert.StartsWith("Visitor notes", File.ReadAllText(saved));
        }

        [Fact]
        public void SecureTokenUpdaterGetsIdKeyAndUtc()
        {
            string[] device = Handshake();
            // The fixture records each pair it issues, so the returned id and key must match one
            // of them.
            Assert.Contains(device[0] + " " + device[1], m_fixture.IssuedDevices());
            // The UTC value is Unix milliseconds, and must fall within the last minute.
            Assert.InRange(long.Parse(device[2]), DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds(),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        [Fact]
        public void UserAgentProxyLoadsAnOriginPage()
        {
            // Set up as ProxyWindowDV2XHTML does, without an id yet: the proxy refuses, the handshake gives id and key,
            // which go into the user agent at once, and the page is asked for again with a token the proxy accepts.
            string document = null;
            List<string> images = new List<string>();
            // ua is set to null first so the callbacks below can refer to it once it is assigned.
            UserAgentProxy ua = null;
            ua = new UserAgentProxy(
                (progress, tab, isDownload) => { },
                (result, data, tab) =>
                {
                    // The new id and key are written into ua as they arrive, so the repeated page
                    // request signs with them.
                    if (result == UserAgentProxy.PAGELOAD_NEWDEVICEID)
                    {
                        ua.DeviceId = data;
                    }
                    else if (result == UserAgentProxy.PAGELOAD_NEWDEVICEKEY)
                    {
                        ua.DeviceKey = data;
                    }
                    Seen(result.ToString());
                },
                (pageType, inject, tab) => document = Encoding.UTF8.GetString(ua.GetDocument().ToArray()),
                (index, contentType, location, tab) => images.Add(index + " " + contentType + " " + location + " " + (ua.GetImageChunk().Length > 0)),
                (index, a, r, g, b, tab) => images.Add(index + " colour"),
                m_connectionManager, 0);
            ua.Protocol = 1;
            ua.ProxyServerTCP = new DnsEndPoint("127.0.0.1", m_servers.AcaPort);
            ua.ProxyServerSSL = new DnsEndPoint("127.0.0.1", m_servers.AcaSecurePort);
            ua.DeviceId = "";
            ua.DeviceKey = "";
            ua.ImageQualityLevel = 4;
            ua.ContentDeliveryType = "xhtml";
            ua.UsingWebClient = true;
            // Both id and key start empty, so this first load is refused by the proxy.
            ua.Load(new Uri(Site), "");

            // Waiting ends on done, failed or denied, so a refusal fails fast rather than timing
            // out.
            Assert.True(Wait(() => m_seen.Contains(UserAgentProxy.PAGELOAD_DONE.ToString()) || m_seen.Contains(UserAgentProxy.PAGELOAD_FAILED.ToString())
                || m_seen.Contains(UserAgentProxy.PAGELOAD_PROXY_AUTH_DENIED.ToString())), string.Join(", ", m_seen));
            // start, start ssl (handshake), UTC, id, key, auth update, start, ok, done
            Assert.Equal(new[] { 0, 1, 10, 8, 9, 14, 0, 2, 4 }, m_seen.Select(int.Parse));
            Assert.Contains(ua.DeviceId + " " + ua.DeviceKey, m_fixture.IssuedDevices());
            Assert.Contains("<title>Example Home</title>", document);
            // Exactly one image, the logo as PNG with data.
            Assert.Equal(new[] { "0 image/png " + Site + "images/logo.png True" }, images);
            Assert.Equal(Site, ua.GetContentLocation());
        }

        [Fact]
        public async Task RequestSignedWithTheDeviceKeyIsServed()
        {
            // A URL request signed with the device's key is served; the same signed with another key is refused.
            string[] device = Handshake();
            using (HttpClient client = new HttpClient())
            {
                // The device's own key, then the same key with "x" in front, which no issued
                // device has.
                foreach (string key in new[] { device[1], "x" + device[1] })
                {
                    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:" + m_servers.AcaPort + "/");
                    request.Content = new ByteArrayContent(ProxyRequestBinaryBody.Generate(UserAgentProxy.REQ_URL, "www.example.com", "", 0, 0, null, 4));
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                    request.Headers.Add("x-nokiabrowser-host", "www.example.com");
                    request.Headers.Add("x-nb-content", "xhtml");
                    request.Headers.Add("x-device-id", device[0]);
                    // The token is built from the id, the key under test, the site address and the
                    // current time in Unix milliseconds.
                    request.Headers.Add("X-Nokia-Proxy-Token", ProxyToken.Generate(device[0], key, Site, null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                    HttpResponseMessage reply = await client.SendAsync(request);
                    if (key == device[1])
                    {
                        Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
                        // An accepted reply is a binary body that begins with its own Content-Type
                        // line.
                        Assert.StartsWith("Content-Type: dv2xhtml\r\n", await reply.Content.ReadAsStringAsync());
                    }
                    else
                    {
                        Assert.Equal(HttpStatusCode.ProxyAuthenticationRequired, reply.StatusCode);
                        // A refused request gets status 407, and the reason header reads "Denied".
                        Assert.Equal("Denied", reply.Headers.GetValues("X-Nokia-Proxy-Reason").Single());
                    }
                }
            }
        }
    }
}
