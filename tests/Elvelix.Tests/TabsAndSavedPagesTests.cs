/*
 * Tests tabs and the page menu through HostSession. Each test starts a session, loads pages with
 * Open and checks the text dump of the screen and the app's isolated storage. Open waits for both
 * the page title and the refresh border, so menu actions after it act on a finished load.
 * SavedFolders and Read inspect what the app wrote. The saved-page test starts servers of its own
 * so it can stop them without touching the shared fixture.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using StubServers;
using Xunit;

namespace Elvelix.Tests
{
    /// <summary>
    /// Through PhoneHost: tabs (the tab view, a link opened in a new tab, tabs kept over the app's lifecycle) and the page
    /// menu's save page, share and pin to start, with the start page's saved pages.
    /// </summary>
    [Collection("Servers")]
    public class TabsAndSavedPagesTests
    {
        private readonly ServersFixture m_servers;

        public TabsAndSavedPagesTests(ServersFixture servers)
        {
            m_servers = servers;
        }

        [Fact]
        public void TabViewAddsSwitchesAndClosesTabs()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                // Tapping the about link navigates this same tab, so the tab view lists one page
                // tab, About the harbour, under CloseSecondTabLabel.
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                phone.Do("web tap \"a[href$='about.html']\"");
                phone.Until("WebBrowser {About the harbour}");

                // The tab view replaces the browser, so its dump holds no WebBrowser line.
                string screen = phone.Do("tap UrlBarMultiWindowButton", "dump");
                Assert.Contains("MultiTabTitle \"open windows\"", screen);
                Assert.Contains("AddNewWindowLabel \"new window\"", screen);
                Assert.Contains("CloseSecondTabLabel \"About the harbour\"", screen);
                Assert.DoesNotContain("WebBrowser {", screen);

                // A new window shows an empty browser, WebBrowser {}, which Open then loads in
                // that new tab.
                screen = phone.Do("tap AddNewWindowIndicator", "dump");
                Assert.DoesNotContain("MultiTabTitle", screen);
                Assert.Contains("WebBrowser {}", screen);
                Open(phone, "www.example.com/gallery.html", "WebBrowser {Gallery}");

                // Back to the first tab: its page as it was, with its address.
                screen = phone.Do("tap UrlBarMultiWindowButton", "dump");
                Assert.Contains("CloseSecondTabLabel \"About the harbour\"", screen);
                Assert.Contains("CloseThirdTabLabel \"Gallery\"", screen);
                // The thumbnail switches back, and the address box shows the full URL that the
                // link led to.
                screen = phone.Do("tap SecondWindowThumbnail", "dump");
                Assert.Contains("WebBrowser {About the harbour}", screen);
                Assert.Contains("TextBox Text \"http://www.example.com/about.html\"", screen);

                // The start page's window button opens the same view; a close button removes its tab.
                Assert.Contains("navigated: /Views/MainPage.xaml", phone.Do("menu \"home\""));
                // From the main page the window button navigates with multiWindowSelection=true,
                // which shows up in what Do returns.
                Assert.Contains("multiWindowSelection=true", phone.Do("tap UrlBarMultiWindowButton"));
                // Closing the third tab leaves the second one; Gallery then appears nowhere on the
                // screen.
                screen = phone.Do("tap CloseThirdTabButton", "dump");
                Assert.Contains("CloseSecondTabLabel \"About the harbour\"", screen);
                Assert.DoesNotContain("Gallery", screen);
            }
        }

        [Fact]
        public void TabsComeBackAfterDeactivationAndRelaunch()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                // Holding the gallery link opens a menu whose open in new window loads Gallery in
                // a second tab; the two taps that follow make the first tab active again.
                phone.Do("web hold \"a[href$='gallery.html']\"", "menu \"open in new window\"");
                phone.Until("WebBrowser {Gallery}");
                phone.Do("tap UrlBarMultiWindowButton", "tap SecondWindowThumbnail");

                // A deactivate and activate round trip must keep the active tab, its address and
                // both tabs.
                phone.Do("deactivate", "activate");
                string screen = phone.Screen();
                Assert.Contains("WebBrowser {Example Home}", screen);
                Assert.Contains("TextBox Text \"http://www.example.com/\"", screen);
                screen = phone.Do("tap UrlBarMultiWindowButton", "dump");
                Assert.Contains("CloseSecondTabLabel \"Example Home\"", screen);
                Assert.Contains("CloseThirdTabLabel \"Gallery\"", screen);
                phone.Do("back");

                // Closed, the tabs are kept with the first one active; launched again, they are back and load again.
                phone.Do("close");
                // The asserts match the kept tabs' text with its keys in the order PageTitle,
                // ContentLocation, IsActive, so a change in that order or spacing breaks them.
                string kept = Read("Elvelix.sdf");
                Assert.Contains("\"PageTitle\":\"Example Home\",\"ContentLocation\":\"http://www.example.com/\",\"IsActive\":true", kept);
                Assert.Contains("\"PageTitle\":\"Gallery\",\"ContentLocation\":\"http://www.example.com/gallery.html\",\"IsActive\":false", kept);
                phone.Do("launch", "tap UrlBarMultiWindowButton");
                screen = phone.Screen();
                Assert.Contains("CloseSecondTabLabel \"Example Home\"", screen);
                Assert.Contains("CloseThirdTabLabel \"Gallery\"", screen);
                phone.Do("tap SecondWindowThumbnail");
                phone.Until("WebBrowser {Example Home}");
                // The page's body text shows that the kept tab fetched its content again, not only
                // its title.
                Assert.Contains("Welcome to the example harbour town site.", phone.Do("web dump"));
                phone.Do("tap UrlBarMultiWindowButton", "tap ThirdWindowThumbnail");
                phone.Until("WebBrowser {Gallery}");

                // Closed on a blank new tab (not kept, so no kept tab is active): back again, a new tab takes an id of its own.
                phone.Do("tap UrlBarMultiWindowButton", "tap AddNewWindowIndicator", "close", "launch", "tap UrlBarMultiWindowButton", "tap AddNewWindowIndicator");
                Open(phone, "www.example.com/about.html", "WebBrowser {About the harbour}");
                screen = phone.Do("tap UrlBarMultiWindowButton", "dump");
                Assert.Contains("CloseSecondTabLabel \"Example Home\"", screen);
                Assert.Contains("CloseThirdTabLabel \"Gallery\"", screen);
                Assert.Contains("CloseFourthTabLabel \"About the harbour\"", screen);
            }
        }

        [Fact]
        public void SavedPageOpensFromStorageAndOffersTheLivePage()
        {
            // Servers of its own, stopped before the saved page is opened: it must come from the phone alone.
            using (Servers servers = Servers.Start(new ServerSettings()))
            using (HostSession phone = HostSession.Started(servers))
            {
                Open(phone, "www.example.com/gallery.html", "WebBrowser {Gallery}");
                phone.Do("menu \"save page\"");
                Assert.Contains("ToastMessageMessage \"Page saved.\"", phone.Screen());
                phone.Do("menu \"home\"", "select MainPivot 2");
                Assert.Contains("TextBlock \"Gallery\"", phone.Screen());

                // Everything the tap below shows must come from the stored copy.
                servers.Dispose();
                phone.Do("tap \"Gallery\"");
                string screen = phone.Until("WebBrowser {Gallery}");
                Assert.Contains("WebBrowser {Gallery}", screen);
                // OfflinePageIcon marks the saved copy, while the address box still shows the
                // page's own URL.
                Assert.Contains("Border OfflinePageIcon", screen);
                Assert.Contains("TextBox Text \"http://www.example.com/gallery.html\"", screen);
                string page = phone.Do("web dump");
                Assert.Contains("The boat Marta.", page);
                // The image line carries its alt text and a picture, so the saved copy includes
                // the image.
                Assert.Contains("image \"A fishing boat\": picture", page);

                // The cancel answer is set before the link tap raises the message box; the box's
                // title, text and the chosen button come back in the returned string, and the
                // saved view stays.
                string said = phone.Do("answer cancel", "web tap \"a\"");
                Assert.Contains("messagebox: reload saved page | Reloading replaces the saved copy with the live page. Reload? -> Cancel", said);
                Assert.Contains("Border OfflinePageIcon", phone.Screen());
            }
        }

        [Fact]
        public void SavedPagesAreDeletedOneOrAll()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com/gallery.html", "WebBrowser {Gallery}");
                phone.Do("menu \"save page\"");
                Open(phone, "www.example.com/about.html", "WebBrowser {About the harbour}");
                phone.Do("menu \"save page\"", "menu \"home\"", "select MainPivot 2");
                // SavedFolders counts the folders holding document.xhtml, so two saves give two.
                Assert.Equal(2, SavedFolders());

                // The OK answer is set before delete raises its confirmation, which then reports
                // -> OK.
                phone.Do("hold \"Gallery\"", "answer ok");
                Assert.Contains("-> OK", phone.Do("menu \"delete\""));
                string screen = phone.Screen();
                Assert.DoesNotContain("\"Gallery\"", screen);
                Assert.Contains("TextBlock \"About the harbour\"", screen);
                Assert.Equal(1, SavedFolders());

                // The same pattern for delete all; afterwards the list shows its empty-state
                // message and no folder holds a saved document.
                Assert.Contains("messagebox: Delete saved pages?", phone.Do("answer ok", "menu \"delete all saved pages\""));
                screen = phone.Screen();
                Assert.DoesNotContain("About the harbour", screen);
                Assert.Contains("NoSavedPagesMessage", screen);
                Assert.Equal(0, SavedFolders());
            }
        }

        [Fact]
        public void ShareLaunchesTheShareTask()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com/gallery.html", "WebBrowser {Gallery}");
                // Share hands the page's title and link to the share task.
                Assert.Contains("launched: ShareLinkTask Title=Gallery LinkUri=http://www.example.com/gallery.html", phone.Do("menu \"share\""));
            }
        }

        [Fact]
        public void PinnedPageOpensFromItsStartTile()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com/gallery.html", "WebBrowser {Gallery}");
                phone.Do("menu \"pin to start\"");
                // Pinning makes tile 1, whose target is the browser page with a loadTileCode
                // query; its image is written to Shared/ShellContent under the page title plus
                // .jpg.
                Assert.Matches("tile 1: .*-> /Views/WebBrowserPage.xaml\\?loadTileCode=", phone.Do("tiles"));
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    Assert.Contains("Gallery.jpg", store.GetFileNames("Shared/ShellContent/*"));
                }

                // Tapping the tile navigates with that query, and the pinned page loads again at
                // its address.
                Assert.Contains("navigated: /Views/WebBrowserPage.xaml?loadTileCode=", phone.Do("tile 1"));
                phone.Until("WebBrowser {Gallery}");
                Assert.Contains("TextBox Text \"http://www.example.com/gallery.html\"", phone.Screen());
            }
        }

        [Fact]
        public void SixTabsAtMost()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                // Home and gallery link to each other: each new tab opens the other one.
                for (int tabs = 2; tabs <= 6; tabs++)
                {
                    // Worked through: tabs 2, 4 and 6 show Gallery, tabs 3 and 5 Example Home, so
                    // after the loop six tabs are open.
                    phone.Do("web hold \"a[href$='gallery.html'], a[href='http://www.example.com/']\"", "menu \"open in new window\"");
                    phone.Until(tabs % 2 == 0 ? "WebBrowser {Gallery}" : "WebBrowser {Example Home}");
                }
                // At six tabs the hold menu offers open in new window only as disabled; back then
                // closes the menu.
                Assert.Contains("MenuItem \"open in new window\" (disabled)", phone.Do("web hold \"a\"", "dump"));
                phone.Do("back");

                string screen = phone.Do("tap UrlBarMultiWindowButton", "dump");
                Assert.Contains("SixthWindowThumbnail", screen);
                // A full tab view shows six thumbnails and no indicator for adding one.
                Assert.DoesNotContain("AddNewWindowIndicator", screen);
            }
        }

        [Fact]
        public void SavingAPageAgainAsksAndKeepsOneCopy()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com/gallery.html", "WebBrowser {Gallery}");
                phone.Do("menu \"save page\"");
                // A second save asks first: Cancel leaves things as they are and OK saves again,
                // and either way one folder and one list entry remain.
                Assert.Contains("-> Cancel", phone.Do("answer cancel", "menu \"save page\""));
                Assert.Contains("-> OK", phone.Do("answer ok", "menu \"save page\""));
                Assert.Equal(1, SavedFolders());
                phone.Do("menu \"home\"", "select MainPivot 2");
                // Counts the dump lines holding the title, so a duplicate entry in the list fails
                // Single.
                Assert.Single(phone.Screen().Split('\n').Where(l => l.Contains("TextBlock \"Gallery\"")));
            }
        }

        /// <summary>
        /// Types the address, presses Enter and waits for the given screen text, such as the page
        /// title in the browser line.
        /// </summary>
        private static void Open(HostSession phone, string address, string shown)
        {
            phone.Do("type EnterURLTextBox " + address, "key EnterURLTextBox Enter");
            phone.Until(shown);
            // The load has ended (the page menu's items are enabled again).
            phone.Until("Border RefreshPage");
        }


        /// <summary>The saved pages in isolated storage: folders holding a saved document.</summary>
        private static int SavedFolders()
        {
            // GetDirectoryNames("*") lists only top-level folders, and folders without
            // document.xhtml, such as the one holding tile images, are not counted.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return store.GetDirectoryNames("*").Count(d => store.FileExists(d + "/document.xhtml"));
            }
        }

        /// <summary>
        /// The same read as StartTests.ReadStore: the whole file as text, throwing if it is
        /// missing.
        /// </summary>
        private static string Read(string path)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (System.IO.StreamReader r = new System.IO.StreamReader(store.OpenFile(path, System.IO.FileMode.Open, System.IO.FileAccess.Read)))
            {
                return r.ReadToEnd();
            }
        }
    }
}
