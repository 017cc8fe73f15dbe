/*
 * Drives the app's main page the way a user would, through HostSession scripts, and checks what
 * the user would see. Do runs commands and returns their output: navigation lines, message box
 * answers and screen dumps when "dump" is among them. Until waits for a screen that contains the
 * given text, returns that screen and checks against it. Each test starts its own session on the
 * servers the shared fixture holds. Open, BrowsingKilobytes and Visits are helpers that keep the
 * scripts short; Visits reads the app's stored database as JSON, not the screen.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Elvelix.Tests
{
    /// <summary>
    /// Through PhoneHost: browsing from the main page as a user does (the address bar, search, history suggestions, links
    /// and forms, back, stop, refresh, the error panel, quick links and the data counters).
    /// </summary>
    [Collection("Servers")]
    public class BrowsingTests
    {
        /// <summary>
        /// xUnit injects this fixture because the class is in the "Servers" collection, and it runs
        /// the tests of one collection one at a time.
        /// </summary>
        private readonly ServersFixture m_servers;

        public BrowsingTests(ServersFixture servers)
        {
            m_servers = servers;
        }

        [Fact]
        public void TypedAddressShowsThePageThroughTheProxy()
        {
            // The session is disposed when the using block ends, even when an assertion fails part
            // way through.
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                // The typed text reaches the browser page unchanged as urlToLoad; the scheme is
                // added later.
                Assert.Contains("navigated: /Views/WebBrowserPage.xaml?urlToLoad=www.example.com", phone.Do("type EnterURLTextBox www.example.com", "key EnterURLTextBox Enter"));
                phone.Until("WebBrowser {Example Home}");
                // The load ends: no progress bar, the stop button turns back to refresh.
                string screen = phone.Until("Border RefreshPage");
                Assert.DoesNotContain("UrlProgressBar", screen);
                Assert.DoesNotContain("StopPageLoad", screen);
                // The address bar then shows the address in full form, with scheme and trailing
                // slash.
                Assert.Contains("TextBox Text \"http://www.example.com/\"", screen);
                Assert.Contains("Welcome to the example harbour town site.", phone.Do("web dump"));
                // The logo came as an image chunk and was put into its placeholder.
                Assert.Equal("", phone.Do("web tap \"img[data-dv-img='0'][src^='data:image/']\""));
            }
        }

        [Fact]
        public void TextThatIsNotAnAddressIsSearched()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                // The words are escaped into one query: "&" does not split it.
                phone.Do("type EnterURLTextBox lighthouse & harbour", "key EnterURLTextBox Enter");
                phone.Until("WebBrowser {lighthouse & harbour - Search}");
                // Spaces become %20 and "&" becomes %26, so "lighthouse & harbour" arrives as one
                // q value.
                Assert.Contains("TextBox Text \"http://www.bing.com/search?q=lighthouse%20%26%20harbour\"", phone.Until("Border RefreshPage"));
                string results = phone.Do("web dump");
                Assert.Contains("About the harbour", results);
                Assert.DoesNotContain("No results", results);
            }
        }

        [Fact]
        public void VisitedAddressIsSuggestedAndPicked()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                phone.Do("back");
                // "ex" is a prefix of the host visited just before, so a suggestion popup opens
                // over the main pivot.
                string screen = phone.Do("type EnterURLTextBox ex", "dump");
                Assert.Contains("MainPivot", screen);
                Assert.Contains("popup", screen);
                Assert.Contains("TextBlock \"http://www.example.com/\"", screen);
                // The picked suggestion is passed whole as one query value: ":" becomes %3A and
                // each "/" becomes %2F.
                Assert.Contains("urlToLoad=http%3A%2F%2Fwww.example.com%2F", phone.Do("tap \"http://www.example.com/\""));
                phone.Until("WebBrowser {Example Home}");
            }
        }

        [Fact]
        public void LinksAndFormsLoadTheirPages()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                phone.Do("web tap \"a[href$='form.html']\"");
                Assert.Contains("TextBox Text \"http://www.example.com/form.html\"", phone.Until("WebBrowser {Forms}"));

                // Fills in and sends the shown form; returns what the server received.
                Func<string[], string> send = commands =>
                {
                    phone.Do(commands);
                    phone.Until("WebBrowser {Form received}");
                    return phone.Do("web dump");
                };
                // No command sets "day", so the "day = sat" checked below must come from the
                // form's own default value.
                string result = send(new[] { "web type \"input[name=q]\" fresh fish", "web tap \"input[name=go]\"" });
                Assert.Contains("Method: GET", result);
                Assert.Contains("q = fresh fish", result);
                Assert.Contains("day = sat", result);

                // After each send the browser is on the "Form received" page, so back returns to
                // the form before the next fill.
                phone.Do("back");
                phone.Until("WebBrowser {Forms}");
                result = send(new[] { "web type \"input[name=name]\" Ada", "web type \"textarea\" Nice boats", "web tap \"input[name=news]\"", "web tap \"input[name=send]\"" });
                Assert.Contains("Method: POST", result);
                Assert.Contains("name = Ada", result);
                Assert.Contains("comment = Nice boats", result);
                Assert.Contains("news = yes", result);

                // A second tap clears the box again.
                phone.Do("back");
                phone.Until("WebBrowser {Forms}");
                // Two taps on the news box leave it unchecked, so the field is not sent at all and
                // "news" is missing from the result.
                result = send(new[] { "web type \"input[name=name]\" Bo", "web tap \"input[name=news]\"", "web tap \"input[name=news]\"", "web tap \"input[name=send]\"" });
                Assert.Contains("name = Bo", result);
                Assert.DoesNotContain("news", result);
            }
        }

        [Fact]
        public void BackShowsThePreviousPageFromTheCache()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com/slow", "WebBrowser {Slow page}");
                // This dump is kept so the page shown after back can be compared with it exactly.
                string served = phone.Do("web dump");
                Open(phone, "www.example.com/about.html", "WebBrowser {About the harbour}");

                // At once (the slow page takes seconds from the network), and the same copy.
                string screen = phone.Do("back", "dump");
                Assert.Contains("WebBrowser {Slow page}", screen);
                Assert.Contains("TextBox Text \"http://www.example.com/slow\"", screen);
                // The slow page includes the time it was served, so a new fetch would give a
                // different dump; equality means the cached copy was shown.
                Assert.Equal(served, phone.Do("web dump"));
                // A second back leaves the browser and returns to the main page.
                Assert.Contains("navigated: /Views/MainPage.xaml", phone.Do("back"));
            }
        }

        [Fact]
        public void RefreshReloadsAndStopEndsASlowLoad()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com/slow", "WebBrowser {Slow page}");
                string first = phone.Do("web dump");

                // While the reload runs the button shows StopPageLoad; waiting for RefreshPage
                // waits for the reload to end.
                Assert.Contains("Border StopPageLoad", phone.Do("tap RefreshPage", "dump"));
                phone.Until("Border RefreshPage");
                string second = phone.Do("web dump");
                Assert.Contains("Served at", second);
                Assert.NotEqual(first, second);

                // Stopped, the load's late answer does not replace the page.
                phone.Do("tap RefreshPage");
                string screen = phone.Do("tap StopPageLoad", "dump");
                Assert.Contains("Border RefreshPage", screen);
                Assert.DoesNotContain("UrlProgressBar", screen);
                // Gives the stopped load time for its answer to arrive, so the equality check
                // below would catch a late replacement.
                phone.Do("wait 2500");
                Assert.Equal(second, phone.Do("web dump"));
                Assert.Contains("Border RefreshPage", phone.Screen());
            }
        }

        [Fact]
        public void FailedPagesShowTheErrorPanel()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                phone.Do("type EnterURLTextBox www.example.com/missing.html", "key EnterURLTextBox Enter");
                string screen = phone.Until("ErrorDescription \"Page not found (404).\"");
                // A missing page offers a search, not a reload.
                Assert.Contains("ErrorSearchSiteLocationBlock \"www.example.com/miss...\"", screen);
                Assert.DoesNotContain("ErrorReloadTextBlock", screen);

                // Unlike the 404 above, a 503 error offers a reload, and tapping it hides the
                // panel and starts a new load that ends in the same error.
                phone.Do("type EnterURLTextBox www.example.com/slow?status=503", "key EnterURLTextBox Enter");
                phone.Until("ErrorDescription \"Service unavailable (503).\"");
                screen = phone.Do("tap ErrorReloadTextBlock", "dump");
                Assert.DoesNotContain("ErrorMessagePanel", screen);
                Assert.Contains("Border StopPageLoad", screen);
                phone.Until("ErrorDescription \"Service unavailable (503).\"");
            }
        }

        [Fact]
        public void QuickLinksCountOpenAndDelete()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "https://secure.example.com/", "WebBrowser {Secure Example}");
                // Visits reads the stored count, so the first visit to the host gives 1.
                Assert.Equal(1, Visits("secure.example.com"));
                // Pages of one host are one quick link.
                Open(phone, "https://secure.example.com/login.html", "WebBrowser {Sign in}");
                Assert.Equal(2, Visits("secure.example.com"));

                // Two backs return to the main page, where the quick link carries the site's title
                // as its label.
                phone.Do("back", "back");
                Assert.Contains("DisplayNameLabel \"Secure Example\"", phone.Screen());
                Assert.Contains("urlToLoad=secure.example.com", phone.Do("tap \"Secure Example\""));
                phone.Until("WebBrowser {Secure Example}");

                // The hold opens the tile's context menu, and the next "menu" command picks one of
                // its items.
                phone.Do("menu \"home\"", "hold \"Secure Example\"");
                Assert.Contains("urlToLoadInNewWindow=secure.example.com", phone.Do("menu \"open in new window\""));
                phone.Until("WebBrowser {Secure Example}");
                // Two of the window labels name the site after it was opened in a new window.
                string screen = phone.Do("tap UrlBarMultiWindowButton", "dump");
                Assert.Contains("CloseSecondTabLabel \"Secure Example\"", screen);
                Assert.Contains("CloseThirdTabLabel \"Secure Example\"", screen);

                // "answer ok" comes before the item that raises the message box, so the prepared
                // answer closes it; the output line ends with "-> OK".
                phone.Do("back", "menu \"home\"", "hold \"Secure Example\"", "answer ok");
                Assert.Matches("messagebox: Delete quick link\\? \\|.* -> OK", phone.Do("menu \"delete\""));
                screen = phone.Screen();
                Assert.DoesNotContain("Secure Example", screen);
                Assert.Contains("DisplayNameLabel \"Vendor Portal\"", screen);

                Assert.Contains("-> Cancel", phone.Do("answer cancel", "menu \"delete all quick links\""));
                Assert.Contains("DisplayNameLabel \"Vendor Portal\"", phone.Screen());
                Assert.Contains("-> OK", phone.Do("answer ok", "menu \"delete all quick links\""));
                // Only the data savings tile stays.
                Assert.Equal(new[] { "data savings" }, Regex.Matches(phone.Screen(), "DisplayNameLabel \"([^\"]*)\"").Select(m => m.Groups[1].Value));
                // Deleting the links also removes the stored row, so Visits falls back to 0
                // through SingleOrDefault.
                Assert.Equal(0, Visits("secure.example.com"));
            }
        }

        [Fact]
        public void QuickLinkAddressesKeepTheirQuery()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                // The first page load brings the start page package; its search quick link has a query of two parameters.
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                // Waits on a stored setting rather than on the screen; the second argument
                // describes what is being awaited.
                phone.Until(() => "success".Equals(HostSession.Setting("OTAStartpageStateSetting")), "the start page package");
                phone.Do("back", "tap \"Search\"");
                Assert.Contains("TextBox Text \"http://www.bing.com/search?form=start&q=harbour\"", phone.Until("WebBrowser {harbour - Search}"));
                phone.Do("menu \"home\"", "hold \"Search\"");
                // For a new window the whole address is escaped, "?" as %3F, "=" as %3D and "&" as
                // %26, so both parameters stay in the one value.
                Assert.Contains("urlToLoadInNewWindow=http%3A%2F%2Fwww.bing.com%2Fsearch%3Fform%3Dstart%26q%3Dharbour", phone.Do("menu \"open in new window\""));
                phone.Until("WebBrowser {harbour - Search}");
            }
        }

        [Fact]
        public void LoadsAreCountedInTheDataSavings()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com/gallery.html", "WebBrowser {Gallery}");
                int first = BrowsingKilobytes(phone);
                // Even one page load must show up in the counters as more than 0 KB.
                Assert.True(first > 0);

                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                // Back (to the gallery, then home), the data savings quick link shows the data usage page's figure, above
                // zero: a page is counted in the same KB sent as received.
                string saved = Regex.Match(phone.Do("back", "back", "dump"), "NoteLabel \"([1-9][0-9]*%)").Groups[1].Value;
                Assert.NotEqual("", saved);
                Assert.Contains("DataUsageSavedPercentage \"" + saved + "\"", phone.Do("tap \"data savings\"", "dump", "back"));
                // The second page load adds to the total read after the first.
                Assert.True(BrowsingKilobytes(phone) > first);
            }
        }

        private static void Open(HostSession phone, string address, string shown)
        {
            // Waiting for both the page and RefreshPage means the next command starts with no load
            // still running.
            phone.Do("type EnterURLTextBox " + address, "key EnterURLTextBox Enter");
            phone.Until(shown);
            phone.Until("Border RefreshPage");
        }


        /// <summary>"Total browsing" of the data counters page (opened from the page menu and left again).</summary>
        private static int BrowsingKilobytes(HostSession phone)
        {
            // The counters page is two pages deep (data usage, then data counters), so two backs
            // return to the page the test was on.
            string screen = phone.Do("menu \"data usage\"", "tap \"data counters\"", "dump");
            phone.Do("back", "back");
            // When the label is missing, Groups[1].Value is empty and int.Parse throws
            // FormatException, which fails the test.
            return int.Parse(Regex.Match(screen, "DataUsageTotalBrowsingCount \"(\\d+) KB\"").Groups[1].Value);
        }

        /// <summary>The stored visit count of the quick link of that host (0 when there is none).</summary>
        private static int Visits(string host)
        {
            // FileShare.ReadWrite lets the file be read while the app may still hold it open for
            // writing; FileMode.Open throws if the file does not exist yet.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream file = store.OpenFile("Elvelix.sdf", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (JsonDocument db = JsonDocument.Parse(file))
            {
                // SingleOrDefault gives 0 when no row has this host and throws if more than one
                // does.
                return db.RootElement.GetProperty("Tables").GetProperty("VisitedItem").GetProperty("Rows").EnumerateArray()
                    .Where(row => row.GetProperty("Domain").GetString() == host).Select(row => row.GetProperty("AccessCount").GetInt32()).SingleOrDefault();
            }
        }
    }
}
