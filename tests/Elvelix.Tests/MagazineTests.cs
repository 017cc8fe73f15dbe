/*
 * Checks the magazine feature through HostSession on the shared stub servers, starting each test
 * from a fresh install. A page with a feed is offered by a toast and added on OK. Its feed is
 * stored as a folder under magazine/ in isolated storage and shown as a tile on the second item of
 * the main pivot. From there it is read, refreshed, shared and deleted. The helpers wait on app
 * state rather than fixed times: Magazine waits until each named folder holds its content file
 * before dumping the pivot, and Settled waits as long as an offer takes to appear. Holds,
 * WriteTime and Read look into isolated storage directly, and Holds treats an IOException as a
 * file still being written.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using Xunit;

namespace Elvelix.Tests
{
    /// <summary>The magazine, through PhoneHost: adding sites with feeds, reading, deleting, the tip, the starter feed, settings.</summary>
    [Collection("Servers")]
    public class MagazineTests
    {
        /// <summary>
        /// The toast text of an offer; AnswerOffer waits for it, and Settled screens are checked
        /// for its absence.
        /// </summary>
        private const string Offer = "ToastMessageMessage \"This site can be added to your magazine.\"";
        /// <summary>
        /// Each feed folder holds a "content" file once its feed is stored, and Magazine waits for
        /// that file.
        /// </summary>
        private const string NewsFolder = "magazine/httpwww.example.comnewsfeed.xml/";
        /// <summary>
        /// Folder of the starter feed that a fresh install already holds.
        /// </summary>
        private const string StarterFolder = "magazine/httpconversations.contoso.examplerss.xml/";
        private const string PhotosFolder = "magazine/httpwww.example.comphotosfeed.xml/";

        private readonly ServersFixture m_servers;

        public MagazineTests(ServersFixture servers)
        {
            m_servers = servers;
        }

        [Fact]
        public void ToastAddsTheSiteWithItsPictureButNotABlacklistedOne()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                // This site is never offered, and adding it from the menu prints no message box.
                Open(phone, "www.bing.com", "WebBrowser {Search}");
                Assert.DoesNotContain(Offer, Settled(phone));
                Assert.DoesNotContain("messagebox", phone.Do("menu \"add to magazine\""));

                Open(phone, "www.example.com/news/", "WebBrowser {Example News}");
                // The box's title, message and chosen button are printed on one line.
                Assert.Contains("messagebox: add to magazine | Add www.example.com to your magazine? -> OK", AnswerOffer(phone, "ok"));

                string screen = Magazine(phone, NewsFolder);
                Assert.Contains("TitleLabel \"Example News\"", screen);
                Assert.Contains("ArticleSummaryLabel \"New pier opens\"", screen);
                // firstImage.img is the tile's picture stored with the feed; it must not be empty.
                Assert.True(Read(NewsFolder + "firstImage.img").Length > 0);
            }
        }

        [Fact]
        public void MagazinePageShowsTheStoriesAndLeadsToThem()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                Assert.Contains("Add Example Home to your magazine? -> OK", phone.Do("answer ok", "menu \"add to magazine\""));
                // NewBadgeBorder just before the title marks an unread tile; after the page is
                // read and left it must be gone, as the last assert checks.
                Assert.Matches("NewBadgeBorder\\s+TextBlock TitleLabel \"Example News\"", Magazine(phone, NewsFolder));

                Assert.Contains("navigated: /Views/MagazinePage.xaml", phone.Do("tap \"Example News\""));
                // Waiting for the last page counter "2/2" means both stories are laid out.
                string screen = phone.Until("\"2/2\"");
                Assert.Contains("\"1/2\"", screen);
                Assert.Contains("\"New pier opens\"", screen);
                Assert.Contains("\"The new pier opened on Monday with a brass band.\"", screen);
                Assert.Contains("\"2/2\"", screen);
                Assert.Contains("\"Lighthouse tours this summer\"", screen);

                // The clock moves on first, so that the refreshed content's write time differs.
                DateTimeOffset fetched = WriteTime(NewsFolder + "content");
                phone.Do("wait 1100", "menu refresh");
                // Done when the content file is newer and the refresh menu item is no longer shown
                // as disabled, that is, the refresh has finished.
                phone.Until(() => WriteTime(NewsFolder + "content") > fetched && !phone.Screen().Contains("refresh (disabled)"), "refreshed");

                // The share item launches a share task with the current story's title and link, as
                // the host prints it.
                Assert.Contains("launched: ShareLinkTask Title=New pier opens LinkUri=http://www.example.com/news/article-1.html", phone.Do("menu share"));
                phone.Do("tap \"read more\"");
                phone.Until("WebBrowser {New pier opens}");
                // Back from the article returns to the magazine page at the same story.
                Assert.Contains("navigated: /Views/MagazinePage.xaml", phone.Do("back"));
                Assert.Contains("\"Lighthouse tours this summer\"", phone.Screen());

                phone.Do("back");
                // The tile has now been read, so its new badge must be gone.
                Assert.DoesNotMatch("NewBadgeBorder\\s+TextBlock TitleLabel \"Example News\"", Magazine(phone));
            }
        }

        [Fact]
        public void PicturesSentByAddressAreFetchedEachWholeThoughOneIsMissing()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com/photos/", "WebBrowser {Photos}");
                Assert.Contains("Add www.example.com to your magazine? -> OK", AnswerOffer(phone, "ok"));
                Magazine(phone, PhotosFolder);
                Assert.Contains("navigated: /Views/MagazinePage.xaml", phone.Do("tap \"Photos\""));

                // The phone fetches the stories' pictures itself: the missing one is passed over, the ones after it are stored
                // as the server sent them.
                using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
                {
                    foreach (string picture in new[] { "nets.jpg", "gulls.jpg" })
                    {
                        // The picture address is percent-encoded, as the app uses it in the stored
                        // file name.
                        string address = "http%3A%2F%2Fwww.example.com%2Fimages%2F" + picture;
                        // The same picture is fetched from the servers' picture endpoint on
                        // WaspPort so that the stored copy can be compared byte for byte.
                        byte[] served = client.GetByteArrayAsync("http://127.0.0.1:" + m_servers.Servers.WaspPort + "/api/picture?url=" + address).Result;
                        phone.Until(() => Holds(PhotosFolder + "pictureurl=" + address, served), picture);
                    }
                }
                // The progress bar must hide once fetching ends, even though one picture is
                // missing.
                phone.Until(() => !phone.Screen().Contains("ProgressBar"), "the progress bar hidden");
            }
        }

        [Fact]
        public void MagazinesAreDeletedAfterTheConfirmBoxes()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com/news/", "WebBrowser {Example News}");
                Assert.Contains("Add www.example.com to your magazine? -> OK", AnswerOffer(phone, "ok"));
                // Both the added feed and the starter feed must be stored before the pivot is
                // read.
                string screen = Magazine(phone, NewsFolder, StarterFolder);
                Assert.Contains("TitleLabel \"Conversations\"", screen);
                Assert.Contains("TitleLabel \"Example News\"", screen);

                // The answer is set before the command whose box takes it; Cancel keeps the tile.
                Assert.Contains("Delete magazine? | This magazine will be removed. -> Cancel", phone.Do("hold \"Conversations\"", "answer cancel", "menu delete"));
                Assert.Contains("TitleLabel \"Conversations\"", phone.Screen());
                Assert.Contains("Delete magazine? | This magazine will be removed. -> OK", phone.Do("hold \"Conversations\"", "answer ok", "menu delete"));
                screen = phone.Screen();
                Assert.DoesNotContain("TitleLabel \"Conversations\"", screen);
                Assert.Contains("TitleLabel \"Example News\"", screen);
                // Deleting a magazine also removes its stored content.
                Assert.False(HostSession.Stored(StarterFolder + "content"));

                Assert.Contains("Delete all magazines? | All magazines will be removed. -> OK", phone.Do("answer ok", "menu \"delete all magazines\""));
                screen = phone.Screen();
                Assert.DoesNotContain("MagazineTile", screen);
                Assert.Contains("NoMagazineMessage", screen);
                // Deleting all magazines removes every tile, shows the empty message and removes
                // the stored content.
                Assert.False(HostSession.Stored(NewsFolder + "content"));
            }
        }

        [Fact]
        public void TipAndEmptyMagazineLeadToTheSampleSites()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                // MainPivot item 1 is the magazine pivot, where the tip shows.
                phone.Do("select MainPivot 1");
                phone.Until("see how");
                Assert.Contains("navigated: /Views/AddingToMagazinePage.xaml", phone.Do("tap \"see how\""));
                // A sample site opens the browser with its address passed as urlToLoad,
                // percent-encoded.
                Assert.Contains("urlToLoad=http%3A%2F%2Fwww.contoso.example%2F", phone.Do("tap \"www.contoso.example\""));
                phone.Until("WebBrowser {Contoso}");
                // Back to the adding page, "got it" closes it, and the tip's close button must
                // then remove MagazineTips from the screen.
                phone.Do("back", "tap \"got it\"", "select MainPivot 1", "tap MagazineTipClose");
                Assert.DoesNotContain("MagazineTips", phone.Screen());

                Assert.Contains("Delete all magazines? | All magazines will be removed. -> OK", phone.Do("answer ok", "menu \"delete all magazines\""));
                // With no magazines, the empty message itself leads to the same adding page.
                Assert.Contains("navigated: /Views/AddingToMagazinePage.xaml", phone.Do("tap \"See how to add sites to your magazine.\""));
            }
        }

        [Fact]
        public void StarterFeedIsPreloadedAndRefreshedOverWiFi()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                string screen = Magazine(phone, StarterFolder);
                Assert.Contains("TitleLabel \"Conversations\"", screen);
                Assert.Contains("ArticleSummaryLabel \"Phones on the ferry\"", screen);
                // The preloaded content lacks this story, so its presence below shows that a
                // refresh happened.
                Assert.DoesNotContain("Reading news offline", Text(StarterFolder + "content"));

                // The next launch refreshes the saved feeds over Wi-Fi after the precache interval (20 s; 1 s here).
                phone.Do("close");
                IsolatedStorageSettings.Unload();
                // Written while the app is closed, with Unload around it, so the app reads the new
                // value on launch and no cached settings are saved over it.
                IsolatedStorageSettings.ApplicationSettings["MagazineWiFiPrecachingTimerSetting"] = 1;
                IsolatedStorageSettings.ApplicationSettings.Save();
                IsolatedStorageSettings.Unload();
                phone.Do("launch");
                phone.Until(() => Holds(StarterFolder + "content", "Reading news offline"), "the starter feed refreshed");
                // The refreshed feed shows the new badge again.
                Assert.Matches("NewBadgeBorder\\s+TextBlock TitleLabel \"Conversations\"", Magazine(phone));
            }
        }

        [Fact]
        public void MagazineSettingsAreReadAndSaved()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                phone.Do("menu settings", "tap MagazineSettingsTextBlock");
                string screen = phone.Screen();
                // Both toggles start on after a fresh install.
                Assert.Contains("EnableRssToastToggle \"On\" [on]", screen);
                Assert.Contains("EnableRssWifiPrecacheToggle \"On\" [on]", screen);

                // Leaving and reopening the settings page shows the values read back.
                phone.Do("tap EnableRssToastToggle", "tap EnableRssWifiPrecacheToggle", "back", "tap MagazineSettingsTextBlock");
                screen = phone.Screen();
                Assert.Contains("EnableRssToastToggle \"Off\" [off]", screen);
                Assert.Contains("EnableRssWifiPrecacheToggle \"Off\" [off]", screen);
                // The stored settings file is read as text; the patterns require each key's saved
                // Value to be false, whatever its Type text is.
                string settings = Text("__ApplicationSettings");
                Assert.Matches("\"EnableRssToastSetting\",\"Type\":\"[^\"]*\",\"Value\":false", settings);
                Assert.Matches("\"EnableRssWifiPrecacheSetting\",\"Type\":\"[^\"]*\",\"Value\":false", settings);

                // Without notifications the site is not offered, but the menu still adds it.
                phone.Do("back", "back");
                Open(phone, "www.example.com/news/", "WebBrowser {Example News}");
                // With notifications off no toast comes, yet the menu item still opens the add
                // box.
                Assert.DoesNotContain(Offer, Settled(phone));
                Assert.Contains("-> OK", phone.Do("answer ok", "menu \"add to magazine\""));
            }
        }

        [Fact]
        public void SitesAlreadyInTheMagazineOrRefusedAreNotOfferedAgain()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                // The starter folder must exist before its site is visited, so that the site
                // already counts as in the magazine.
                Magazine(phone, StarterFolder);
                Open(phone, "conversations.contoso.example", "WebBrowser {Conversations}");
                Assert.DoesNotContain(Offer, Settled(phone));

                Open(phone, "www.example.com/news/", "WebBrowser {Example News}");
                // A cancelled offer is remembered: the same site is not offered again and is not
                // added.
                Assert.Contains("Add www.example.com to your magazine? -> Cancel", AnswerOffer(phone, "cancel"));
                Open(phone, "www.example.com/news/", "WebBrowser {Example News}");
                Assert.DoesNotContain(Offer, Settled(phone));
                Assert.DoesNotContain("Example News", Magazine(phone));
            }
        }

        [Fact]
        public void DeletedFeedIsOfferedAndAddedAgainThoughAnotherPageNamedIt()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Magazine(phone, StarterFolder);
                Open(phone, "www.contoso.example", "WebBrowser {Contoso}");
                Magazine(phone);
                Assert.Contains("-> OK", phone.Do("answer ok", "menu \"delete all magazines\""));
                Open(phone, "conversations.contoso.example", "WebBrowser {Conversations}");
                Assert.Contains("Add conversations.contoso.example to your magazine? -> OK", AnswerOffer(phone, "ok"));
                Assert.Contains("TitleLabel \"Conversations\"", Magazine(phone, StarterFolder));
            }
        }

        /// <summary>
        /// Types the address, presses Enter and waits for the expected screen text.
        /// </summary>
        private static void Open(HostSession phone, string url, string expected)
        {
            phone.Do("type EnterURLTextBox " + url, "key EnterURLTextBox Enter");
            phone.Until(expected);
        }

        /// <summary>The screen once the page's feed check has had the time an offer takes (to see that none comes).</summary>
        private static string Settled(HostSession phone)
        {
            // 1500 ms is the time an offer is given to appear; the dump taken after it is what
            // callers check.
            return phone.Do("wait 1500", "dump");
        }

        /// <summary>Waits for the offer, answers it and taps it; returns what that printed (the box and its answer).</summary>
        private static string AnswerOffer(HostSession phone, string answer)
        {
            // The answer is set before the toast tap that opens the confirm box.
            phone.Until(Offer);
            return phone.Do("answer " + answer, "tap ToastMessagePopup");
        }

        /// <summary>
        /// Back to the main page (from the browser) and its magazine pivot, once the feeds of these folders are stored (a
        /// tile added from a page follows its content at once).
        /// </summary>
        private static string Magazine(HostSession phone, params string[] folders)
        {
            // A tile added from a page shows only once its content is stored, so a dump taken
            // earlier could miss it.
            foreach (string folder in folders)
            {
                phone.Until(() => HostSession.Stored(folder + "content"), folder);
            }
            // From the browser, the wait of 300 ms and the home menu return to the main page; if
            // the main page is already shown, there is no navigation.
            if (!phone.Screen().Contains("(MainPage)")) phone.Do("wait 300", "menu home");
            phone.Do("select MainPivot 1");
            return phone.Screen();
        }

        /// <summary>
        /// True when the file's UTF-8 text contains text; an IOException while the app writes
        /// counts as not yet.
        /// </summary>
        private static bool Holds(string path, string text)
        {
            try
            {
                return Text(path).Contains(text);
            }
            catch (IOException)
            {
                // Being written.
                return false;
            }
        }

        /// <summary>
        /// Checks that the file exists, then compares the whole file byte for byte with data.
        /// </summary>
        private static bool Holds(string path, byte[] data)
        {
            try
            {
                return HostSession.Stored(path) && Read(path).SequenceEqual(data);
            }
            catch (IOException)
            {
                // Being written.
                return false;
            }
        }

        /// <summary>
        /// The last write time of a file in isolated storage, compared before and after a refresh.
        /// </summary>
        private static DateTimeOffset WriteTime(string path)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return store.GetLastWriteTime(path);
            }
        }

        /// <summary>
        /// Reads the whole file into memory; the open throws if the file does not exist.
        /// </summary>
        private static byte[] Read(string path)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream s = store.OpenFile(path, FileMode.Open, FileAccess.Read))
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        private static string Text(string path)
        {
            // The file's bytes decoded as UTF-8.
            return System.Text.Encoding.UTF8.GetString(Read(path));
        }
    }
}
