using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Nokia.Browsing.Services.Controls.Elvelix;
using StubServers;
using Xunit;

namespace Elvelix.Tests
{
    /// <summary>
    /// The browsing engine driven as WebBrowserPage drives it, against the local servers: pages come from the origin site
    /// through the proxy, are shown in the WebBrowser stand-in with their images, and their links are tapped there.
    /// </summary>
    [Collection("Servers")]
    public class ProxyWindowTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
        private readonly Servers m_servers;
        private readonly List<string> m_seen = new List<string>();

        public ProxyWindowTests(ServersFixture fixture)
        {
            m_servers = fixture.Servers;
        }

        private static bool Pump(Func<bool> condition)
        {
            return Deployment.Current.Dispatcher.PumpUntil(condition, Wait);
        }

        private int Count(string prefix)
        {
            return m_seen.FindAll(s => s.StartsWith(prefix)).Count;
        }

        /// <summary>A window set up as WebBrowserPage's InitProxyWindowDV2XHTML does, after the device-id handshake.</summary>
        private ProxyWindowDV2XHTML NewWindow(int windowId)
        {
            ProxyWindowDV2XHTML window = new ProxyWindowDV2XHTML(new ConnectionManager.ConnectionManager(), windowId);
            window.WindowID = windowId;
            window.Navigating += (s, e) => m_seen.Add("navigating " + e.ContentLocation);
            window.Navigated += (s, e) => m_seen.Add("navigated " + e.ContentLocation + " " + e.Title);
            window.NavigationFailed += (s, e) => m_seen.Add("failed " + e.ResponseStatusString);
            window.NewDeviceKey += (s, e) => m_seen.Add("key");
            window.OfflineRequest += (s, e) => m_seen.Add("offline request");
            window.ImageDownloadComplete += (s, e) => m_seen.Add("image downloaded " + e.SuccessfulDownload + " " + e.DataImages);
            window.ProxyServerTCP = new DnsEndPoint("127.0.0.1", m_servers.AcaPort);
            window.ProxyServerSSL = new DnsEndPoint("127.0.0.1", m_servers.AcaSecurePort);
            window.DeviceId = "";
            window.DeviceKey = "";
            window.ImageQualityLevel = 4;
            window.ContentDeliveryType = "xhtml";
            window.GenericErrorMessage = "Generic error";
            window.TextDictionary = new Dictionary<string, string>()
            {
                { "ContextMenuOpenNewWindow", "open in new tab" },
                { "ContextMenuDownloadImage", "save picture" },
                { "ContextMenuSaveImageToSkydrive", "save to SkyDrive" },
                { "DefaultPageText", "" }
            };
            window.UsingWebClient = true;
            window.UpdatedSettings(-1);

            window.GoFetchNewDeviceIdAndKey();
            Assert.True(Pump(() => window.DeviceKey.Length > 0 && window.DeviceId.Length > 0), "handshake");
            return window;
        }

        private void Load(ProxyWindowDV2XHTML window, string url, string title)
        {
            int navigated = Count("navigated");
            window.Navigate(new Uri(url));
            Assert.True(Pump(() => Count("navigated") > navigated), "load " + url + ": " + string.Join(", ", m_seen));
            Assert.Equal("navigated " + url + " " + title, m_seen.FindLast(s => s.StartsWith("navigated")));
        }

        /// <summary>Waits until the WebBrowser shows the page of that title with all its images placed.</summary>
        private static void Shown(ProxyWindowDV2XHTML window, string title)
        {
            WebBrowser browser = window.GetWebBrowser();
            Assert.True(Pump(() => browser.SaveToString().Contains("<title>" + title + "</title>")
                && !browser.SaveToString().Contains("src=\"\"")), "shown " + title + ": " + browser.SaveToString());
        }

        [Fact]
        public void PagesLinksBackStopAndTabs()
        {
            ProxyWindowDV2XHTML window = NewWindow(0);
            WebBrowser browser = window.GetWebBrowser();
            window.PushCurrentTab();
            Assert.Equal(new List<int> { 0 }, window.GetWindowIDs());

            // An origin page comes through the proxy: its document with the client-side script, then its image.
            Load(window, "http://www.example.com/", "Example Home");
            Shown(window, "Example Home");
            Assert.Contains("src=\"data:image/", browser.SaveToString());
            Assert.Contains("Welcome to the example harbour town site.", browser.DocumentText);
            Assert.Equal("Example Home", window.GetActiveTabState().PageTitle);
            Assert.False(window.CanGoBack());

            // A tap on a link of the shown page: the script reports it and the proxy fetches the linked page.
            Assert.True(browser.Tap("a[href='http://www.example.com/about.html']"));
            Assert.True(Pump(() => Count("navigated") == 2), string.Join(", ", m_seen));
            string about = m_seen[m_seen.Count - 1];
            Assert.StartsWith("navigated http://www.example.com/about.html ", about);
            Assert.True(Pump(() => browser.SaveToString().Contains(about.Substring(about.IndexOf(".html ") + 6))));
            Assert.True(window.CanGoBack());

            // Back shows the first page again from memory: no request, no Navigating.
            int navigating = Count("navigating");
            Assert.Equal("http://www.example.com/", window.GoBack());
            Shown(window, "Example Home");
            Assert.Equal(navigating, Count("navigating"));
            Assert.Equal("http://www.example.com/", window.GetContentLocation());
            Assert.False(window.CanGoBack());

            // Stop ends a load: its page never comes.
            window.Navigate(new Uri("http://www.example.com/gallery.html"));
            window.Stop();
            Deployment.Current.Dispatcher.Pump(TimeSpan.FromSeconds(2));
            Assert.True(window.GetActiveTabState().Stopped());
            Assert.Equal(2, Count("navigated"));
            Assert.Equal("http://www.example.com/", window.GetContentLocation());

            // A form: the typed text and the pressed button go to the proxy as the form's data.
            Load(window, "http://www.example.com/form.html", "Forms");
            Shown(window, "Forms");
            Assert.True(browser.Type("input[name='q']", "fish market"));
            Assert.True(browser.Tap("input[name='go']"));
            Assert.True(Pump(() => browser.DocumentText != null && browser.DocumentText.Contains("fish market")), browser.SaveToString());
            Assert.StartsWith("http://www.example.com/form-result?", window.GetContentLocation());

            // A second tab keeps its own page; switching back shows the first tab's page again.
            window.AddNewTab(1);
            Assert.Equal(new List<int> { 0, 1 }, window.GetWindowIDs());
            Assert.True(window.IsNewTab());
            window.RestoreWindow();
            Load(window, "http://www.example.com/news/", "Example News");
            window.SwitchCurrentStack(0);
            window.RestoreWindow();
            Shown(window, "Form received");
            Assert.Equal(0, window.WindowID);
            Assert.Equal("Form received", window.GetTabPageTitle(0));
            Assert.Equal("http://www.example.com/news/", window.GetTabContentLocation(1));
            Assert.NotNull(window.GetThumbnailImage(1));
            window.SwitchCurrentStack(1);
            window.RestoreWindow();
            Shown(window, "Example News");
            window.DeleteTab(1);
            Assert.Equal(new List<int> { 0 }, window.GetWindowIDs());
        }

        [Fact]
        public void LoadsAndDownloadsThatGetNoReplyFail()
        {
            ProxyWindowDV2XHTML window = NewWindow(4);
            WebBrowser browser = window.GetWebBrowser();
            Load(window, "http://www.example.com/", "Example Home");
            Shown(window, "Example Home");

            // An address without a scheme cannot be signed for the proxy: the load fails.
            window.Navigate(new Uri("www.example.com/about.html", UriKind.Relative));
            Assert.True(Pump(() => Count("failed") == 1), string.Join(", ", m_seen));

            // A proxy that refuses the connection: the load fails, and so does saving the shown picture.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            window.ProxyServerTCP = new DnsEndPoint("127.0.0.1", ((IPEndPoint)closed.LocalEndpoint).Port);
            closed.Stop();
            window.Navigate(new Uri("http://www.example.com/about.html"));
            Assert.True(Pump(() => Count("failed") == 2), string.Join(", ", m_seen));
            Assert.True(browser.Hold("img[data-dv-img='0']"));
            Assert.True(Pump(() => ContextMenuService.OpenMenu != null));
            ((MenuItem)ContextMenuService.OpenMenu.Items[0]).RaiseBubbling("Tap", new GestureEventArgs());
            Assert.True(Pump(() => Count("image downloaded") == 1), string.Join(", ", m_seen));
            Assert.Equal("image downloaded False 0", m_seen.FindLast(s => s.StartsWith("image downloaded")));
            Assert.Equal(1, Count("navigated"));
        }

        [Fact]
        public void SavedPageComesBackFromIsolatedStorage()
        {
            ProxyWindowDV2XHTML window = NewWindow(3);
            WebBrowser browser = window.GetWebBrowser();
            Load(window, "http://www.example.com/", "Example Home");
            Shown(window, "Example Home");

            string id = new Random().Next(100000, 999999).ToString();
            window.savePage(id);
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                Assert.True(store.FileExists(id + "/document.xhtml"));
                Assert.True(store.FileExists(id + "/thumbnail.jpg"));
                Assert.NotEmpty(store.GetFileNames(id + "/0.*"));
            }

            // Another page, then the saved one brought back: shown with its image, marked offline.
            Load(window, "http://www.example.com/form.html", "Forms");
            window.NavigateToOfflinePage(id, "Example Home", "http://www.example.com/", true);
            Shown(window, "Example Home");
            Assert.True(window.isOfflinePage());
            Assert.Equal(1, window.getServiceReferer());
            Assert.Equal("http://www.example.com/", window.CurrentContentLocation());

            // A link on a saved page asks the page to load the live one.
            Assert.True(browser.Tap("a[href='http://www.example.com/about.html']"));
            Assert.True(Pump(() => Count("offline request") == 1));

            // Holding the image opens the context menu; "save picture" fetches it through the proxy.
            window.GoBack();
            Shown(window, "Forms");
            window.GoBack();
            Shown(window, "Example Home");
            Assert.False(window.isOfflinePage());
            Assert.True(browser.Hold("img[data-dv-img='0']"));
            Assert.True(Pump(() => ContextMenuService.OpenMenu != null));
            MenuItem save = (MenuItem)ContextMenuService.OpenMenu.Items[0];
            Assert.Equal("save picture", save.Header);
            save.RaiseBubbling("Tap", new GestureEventArgs());
            Assert.True(Pump(() => Count("image downloaded") == 1), string.Join(", ", m_seen));
            Assert.StartsWith("image downloaded True ", m_seen.FindLast(s => s.StartsWith("image downloaded")));
        }
    }
}
