/*
 * Drives the phone app through HostSession command strings such as "menu", "tap", "web hold" and
 * "select", against the stub servers shared by the "Servers" collection. It checks the screen
 * text, navigation lines and message-box lines that the session returns. Each test except the
 * crash test opens its session through Started, so the first-run quick links are in place before
 * any step. Saved state is read straight from the app's isolated storage: the settings JSON in
 * "__ApplicationSettings", the crash log and the stored device. Device ids are checked against the
 * fixture's list of issued devices, and that list keeps growing across tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Elvelix.Tests
{
    /// <summary>
    /// Through PhoneHost: smart text, translate, video and full screen (issue 14); settings, data savings, about,
    /// feedback, the backdoor page and crash reports (issue 15).
    /// </summary>
    [Collection("Servers")]
    public class SmartTextAndSettingsTests
    {
        /// <summary>
        /// The one fixture instance that xUnit hands to every class in the "Servers" collection, so
        /// the servers and their issued-device file outlive each test.
        /// </summary>
        private readonly ServersFixture m_servers;

        public SmartTextAndSettingsTests(ServersFixture servers)
        {
            m_servers = servers;
        }

        /// <summary>
        /// Covers the search flow: hold to select, the button that appears, the three result
        /// pivots, and opening a result.
        /// </summary>
        [Fact]
        public void SelectedTextIsSearchedAndAResultOpens()
        {
            using (HostSession phone = Started())
            {
                Open(phone, "www.example.com/about.html", "WebBrowser {About the harbour}");
                phone.Do("web hold h1");
                // Holding the heading selects its text, and the label quotes that selected text
                // inside the search prompt.
                phone.Until("SmartTextBorderLabel \"search \"About the harbour\"\"");
                // Tapping the page deselects: the button goes.
                phone.Do("web tap h1", "wait 200");
                // This checks that something is gone, so it runs after a fixed pause instead of an
                // Until, which only waits for text to appear.
                Assert.DoesNotContain("SmartTextBorder", phone.Screen());

                phone.Do("web hold h1");
                phone.Until("SmartTextBorder");
                // The selected text goes into the page query escaped, so its spaces become %20.
                Assert.Contains("navigated: /Views/SmartTextPage.xaml?text=About%20the%20harbour", phone.Do("tap SmartTextBorder"));
                string screen = phone.Until("SmartTextResult1");
                // A SmartTextResult1 means there are at least two bing results; the home page's
                // title is one of them.
                Assert.Contains("Pivot SmartTextPivot [selected 0] {bing | wikipedia | youtube}", screen);
                Assert.Contains("TextBlock \"Example Home\"", screen);
                // Each service searches its own part of the sites.
                phone.Do("select SmartTextPivot 1");
                screen = phone.Until("SmartTextResult0");
                // The wikipedia pivot shows results for the same text, but not the home page.
                Assert.DoesNotContain("Example Home", screen);
                phone.Do("select SmartTextPivot 2");
                phone.Until("No youtube results for \"About the harbour\"");

                phone.Do("select SmartTextPivot 0");
                // Tapping a result returns to the browser page with that result's address.
                Assert.Contains("navigated: /Views/WebBrowserPage.xaml", phone.Do("tap SmartTextResult1"));
                phone.Until("WebBrowser {Example Home}");

                // For the video page's heading, wikipedia finds nothing and youtube finds exactly
                // one result, because Result0 is present and Result1 is not.
                Open(phone, "www.example.com/video.html", "WebBrowser {Harbour video}");
                phone.Do("web hold h1");
                phone.Until("SmartTextBorder");
                phone.Do("tap SmartTextBorder");
                phone.Until("SmartTextResult0");
                phone.Do("select SmartTextPivot 1");
                phone.Until("No wikipedia results for \"Harbour video\"");
                phone.Do("select SmartTextPivot 2");
                screen = phone.Until("SmartTextResult0");
                Assert.Contains("TextBlock \"Harbour video\"", screen);
                Assert.DoesNotContain("SmartTextResult1", screen);
            }
        }

        /// <summary>
        /// Picking a language from the translate panel reloads the page. The stub serves the
        /// translation with a language tag in front of each text.
        /// </summary>
        [Fact]
        public void TranslateReloadsThePageInThePickedLanguage()
        {
            using (HostSession phone = Started())
            {
                Open(phone, "www.example.com/about.html", "WebBrowser {About the harbour}");
                phone.Do("menu translate");
                Assert.Contains("TranslatePanelListLabel \"translate to\"", phone.Screen());
                phone.Do("tap French");
                // This waits on the page dump rather than the screen, because the translated text
                // is inside the page.
                phone.Until("[fr] About the harbour", "web dump");
                string page = phone.Do("web dump");
                Assert.Contains("[fr] The old lighthouse has guarded the harbour since 1872.", page);
                // The panel closes once a language is picked.
                Assert.DoesNotContain("TranslatePanel", phone.Screen());
            }
        }

        [Fact]
        public void TappingAVideoPlaysIt()
        {
            using (HostSession phone = Started())
            {
                Open(phone, "www.example.com/video.html", "WebBrowser {Harbour video}");
                // The image carrying data-dv-video is reported in the dump as a video, not a
                // picture.
                Assert.Contains("image \"The harbour\": video", phone.Do("web dump"));
                // The video's address reaches the player whole, its own query too.
                Assert.Contains("navigated: /Views/PlayVideoBrowserPage.xaml?videourl=" + Uri.EscapeDataString("http://www.example.com/media/harbour.mp4?start=10&end=20"),
                    phone.Do("web tap \"img[data-dv-video]\""));
                // The player shows once its frame has loaded.
                phone.Until("WebBrowser PlayVideoBrowser");
            }
        }

        /// <summary>
        /// Checks the timing of the bar's slide into full screen and that tapping brings it back.
        /// </summary>
        [Fact]
        public void TheBarGoesFullScreenAfterALoadAndItsHandleBringsItBack()
        {
            using (HostSession phone = Started())
            {
                Open(phone, "www.example.com/about.html", "WebBrowser {About the harbour}");
                // Back from a page opened over it (before the load's 2 s countdown ends), the countdown starts again at 5 s;
                // the load's no longer counts.
                phone.Do("menu settings");
                // The stopwatch starts before "back", so the measured time covers the whole
                // restarted 5 s countdown.
                Stopwatch back = Stopwatch.StartNew();
                phone.Do("back");
                // Full screen is the panel shown moved down to y 390.
                phone.Until("Grid ControlPanel [y 390]");
                Assert.True(back.ElapsedMilliseconds >= 5000, "full screen after " + back.ElapsedMilliseconds + " ms");
                phone.Do("tap ControlPanel");
                string screen = phone.Screen();
                // Back in place, the panel's line has no [y …] tag, so its name ends the line.
                // Removing \r makes the newline match work with either line ending.
                Assert.Contains("Grid ControlPanel\n", screen.Replace("\r", ""));
                Assert.Contains("TextBlock \"translate\"", screen);
            }
        }

        /// <summary>
        /// Switches images off in settings and checks that a reload draws colour placeholders
        /// instead of pictures.
        /// </summary>
        [Fact]
        public void ImagesOffShowColourPlaceholders()
        {
            using (HostSession phone = Started())
            {
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                phone.Until("image \"Example logo\": picture", "web dump");
                // Picker entry 0 is the one the settings page shows as "no images".
                phone.Do("menu settings", "tap ImageSettingsTextBlock", "select ImageQualityPicker 0", "back");
                Assert.Contains("ImageCurrentSettingTextBlock \"no images\"", phone.Screen());
                phone.Do("back", "tap RefreshPage");
                phone.Until("image \"Example logo\": colour #", "web dump");
                phone.Do("close");
                // The app is closed before reading, then the stored image quality is checked to be
                // 0.
                Assert.Matches("\"AcaImageQualitySetting\",\"Type\":\"[^\"]*\",\"Value\":0\\}", ReadStore("__ApplicationSettings"));
            }
        }

        /// <summary>
        /// Covers the three privacy actions: clear history, delete cookies, and clear all private
        /// data.
        /// </summary>
        [Fact]
        public void PrivacyClearsHistoryCookiesAndEverything()
        {
            using (HostSession phone = Started())
            {
                Open(phone, "www.example.com/about.html", "WebBrowser {About the harbour}");
                phone.Do("menu \"save page\"");
                phone.Until("ToastMessageMessage \"Page saved.\"");
                phone.Do("back", "select MainPivot 2");
                phone.Until("About the harbour");
                // "answer ok" is queued before the tap that raises the message box, and the output
                // line ends "-> OK" when it is accepted.
                Assert.Matches("messagebox: Clear history\\? \\|.* -> OK", phone.Do("select MainPivot 0", "menu settings", "tap PrivacyTextBlock", "answer ok", "tap SettingsClearHistoryButton", "back", "back"));
                string screen = phone.Screen();
                Assert.DoesNotContain("\"About the harbour\"", screen);
                Assert.DoesNotContain("\"Vendor Portal\"", screen);
                phone.Do("select MainPivot 1");
                Assert.DoesNotContain("MagazineTile", phone.Screen());
                phone.Do("select MainPivot 2");
                Assert.DoesNotContain("About the harbour", phone.Screen());

                // Cookies: the device id and key go; the next page load makes a new handshake.
                string before = DeviceId(phone);
                Assert.Matches("messagebox: Delete cookies\\? \\|.* -> OK", phone.Do("launch", "menu settings", "tap PrivacyTextBlock", "answer ok", "tap SettingsClearCookiesButton", "close"));
                // The stored device is the id and key joined by a space, so an empty id and an
                // empty key leave a single space.
                Assert.Equal(" ", HostSession.StoredDevice());
                phone.Do("launch");
                Open(phone, "www.example.com/about.html", "WebBrowser {About the harbour}");
                string after = DeviceId(phone);
                Assert.NotEqual(before, after);

                // All private data: the starter quick links come back.
                int issued = m_servers.IssuedDevices().Length;
                Assert.Matches("messagebox: Clear all private data\\? \\|.* -> OK", phone.Do("launch", "menu settings", "tap PrivacyTextBlock", "answer ok", "tap SettingsClearPrivateDataButton", "back", "back"));
                Assert.Contains("DisplayNameLabel \"Vendor Portal\"", phone.Screen());
                Assert.DoesNotContain("\"About the harbour\"", phone.Screen());
                // ...and a new device id is fetched at once.
                phone.UntilNewDeviceSaved(m_servers, issued);
                // The starter feed is loaded again too; it counts its data first (before the next test's phone starts).
                phone.Until(() => HostSession.Stored("magazine/httpconversations.contoso.examplerss.xml/content"), "the starter feed");
                // The id after clearing all private data differs from the one the cookie step
                // produced.
                Assert.NotEqual(after, DeviceId(phone));
            }
        }

        /// <summary>
        /// Each About entry opens its own page served by the stub servers. "back" returns to the
        /// About list between them.
        /// </summary>
        [Fact]
        public void AboutShowsTheVersionAndOpensItsPages()
        {
            using (HostSession phone = Started())
            {
                phone.Do("menu settings", "tap AboutTextBlock");
                // The version is only checked for its digits-and-dots shape.
                Assert.Matches("VersionTextBlock \"Version [0-9.]+\"", phone.Screen());
                phone.Do("tap \"show tips\"");
                Assert.Contains("TipsPopupControl", phone.Screen());
                phone.Do("back", "tap \"terms and privacy\"", "tap PrivacyPolicyTextBlock");
                phone.Until("WebBrowser {Terms of use}");
                phone.Do("back", "back", "tap \"improvement program\"", "tap \"more information online\"");
                phone.Until("WebBrowser {Privacy details}");
                phone.Do("back", "back", "tap support");
                phone.Until("WebBrowser {Browser help}");
            }
        }

        /// <summary>
        /// Browses one gallery page, then checks the savings percentage, the per-network counters
        /// and clearing them.
        /// </summary>
        [Fact]
        public void DataSavingsCountWhatWasBrowsedAndClear()
        {
            using (HostSession phone = Started())
            {
                Open(phone, "www.example.com/gallery.html", "WebBrowser {Gallery}");
                // Loaded to its end (the bar then goes full screen), when the load's size is counted.
                phone.Until("Grid ControlPanel [y 390]");
                phone.Do("menu \"data usage\"");
                string screen = phone.Screen();
                // The percentage is read from the screen. It must be strictly between 0 and 100,
                // since the page both counted data and saved some.
                int saved = int.Parse(Regex.Match(screen, "DataUsageSavedPercentage \"([0-9]+)%\"").Groups[1].Value);
                Assert.InRange(saved, 1, 99);
                // Its toggle only switches (and has the quick links refreshed); nothing is kept.
                phone.Do("tap EnableRssWifiPrecacheToggle");
                Assert.Contains("EnableRssWifiPrecacheToggle \"On\" [on]", phone.Screen());

                phone.Do("tap \"data counters\"");
                screen = phone.Screen();
                long wifi = Kb(screen, "DataUsageWifiData");
                // All the browsing was over Wi-Fi, so the total equals the Wi-Fi figure and
                // cellular stays at 0.
                Assert.InRange(wifi, 2, 20);
                Assert.Equal(wifi, Kb(screen, "DataUsageTotalBrowsingCount"));
                Assert.Contains("DataUsageCellularData \"0 KB\"", screen);
                // The confirmation is answered before the menu item that asks for it.
                Assert.Contains("-> OK", phone.Do("answer ok", "menu \"clear data usage\""));
                Assert.Equal(0, Kb(phone.Screen(), "DataUsageWifiData"));
                phone.Do("back");
                // With the counters cleared, the data page shows its no-data label.
                Assert.Contains("BrowsingTrafficNoDataLabel", phone.Screen());
            }
        }

        /// <summary>
        /// The survey is launched both from the main menu and from the settings entry.
        /// </summary>
        [Fact]
        public void FeedbackLaunchesTheSurvey()
        {
            using (HostSession phone = Started())
            {
                Assert.Contains("launched: survey launched", phone.Do("menu feedback"));
                Assert.Contains("launched: survey launched", phone.Do("menu settings", "tap feedback"));
            }
        }

        /// <summary>
        /// The key typed into the address bar opens a page with proxy and start page pivots, device
        /// registration and a forced start page update.
        /// </summary>
        [Fact]
        public void TheBackdoorCodeOpensTheBackdoorPage()
        {
            using (HostSession phone = Started())
            {
                Open(phone, "www.example.com/about.html", "WebBrowser {About the harbour}");
                // The first page load brings the start page package.
                UntilStored(phone, UpdateDone);
                // A quick link of the package, visited, stays when the package is unpacked again (below).
                Open(phone, "conversations.contoso.example", "WebBrowser {Conversations}");
                phone.Until("Border RefreshPage");
                phone.Do("back");
                // The code opens the backdoor from the main page's address bar.
                phone.Do("back", "type EnterURLTextBox " + Constants.BackdoorPageEntryKey, "key EnterURLTextBox Enter");
                string screen = phone.Screen();
                Assert.Contains("Pivot PivotControl [selected 0] {proxy | start page}", screen);
                // The one content delivery type there is, as stored.
                Assert.Contains("ListPicker ACAContentDeliveryTypePicker [selected 0]\n                  TextBlock \"XHTML\"", screen.Replace("\r", ""));

                // The button toggles: it registers first, then its text changes, and it
                // unregisters on the second tap.
                phone.Do("tap TestDeviceButton");
                phone.Until("TestDeviceMessage \"Successfully registered\"");
                Assert.Contains("TestDeviceButton \"Unregister test device\"", phone.Screen());
                phone.Do("tap TestDeviceButton");
                phone.Until("TestDeviceMessage \"Successfully unregistered\"");

                // Forced again, the package is unpacked again over the first one.
                phone.Do("select PivotControl 1", "tap OTAForceUpdate");
                UntilStored(phone, UpdateDone);
                phone.Do("select PivotControl 0", "tap \"reset data counters\"", "back");
                screen = phone.Screen();
                // The visited quick link from the package is still there after the second unpack,
                // and the other named link is not.
                Assert.Contains("DisplayNameLabel \"Conversations\"", screen);
                Assert.DoesNotContain("DisplayNameLabel \"Facebook\"", screen);
                phone.Do("close");
                // "reset data counters" leaves the stored Wi-Fi total at 0, read after closing the
                // app.
                Assert.Matches("\"TotalWifiDataUsedSetting\",\"Type\":\"[^\"]*\",\"Value\":0\\}", ReadStore("__ApplicationSettings"));
            }
        }

        /// <summary>
        /// A crash with error reports on is logged to LittleWatson.txt and offered as an email
        /// report on the next launch only.
        /// </summary>
        [Fact]
        public void ACrashIsKeptAndOfferedOnTheNextStart()
        {
            // The session starts without launching, so the settings can be written before the app
            // first reads them.
            using (HostSession phone = new HostSession(m_servers.Servers, launch: false))
            {
                // Error reports on, and an image quality this version does not know: the settings page fails.
                WriteStore("__ApplicationSettings", "[{\"Key\":\"WatsonSetting\",\"Type\":\"System.Boolean, System.Private.CoreLib\",\"Value\":true},"
                    + "{\"Key\":\"AcaImageQualitySetting\",\"Type\":\"System.Int32, System.Private.CoreLib\",\"Value\":5}]");
                phone.Do("launch");
                phone.FirstRun();
                phone.Until("DisplayNameLabel \"Vendor Portal\"");
                // The unknown quality value 5 makes the settings page's lookup throw
                // KeyNotFoundException.
                Assert.Contains("app crashed: KeyNotFoundException", phone.Do("menu settings"));
                // The log names SettingsPage_Loaded, the handler that failed.
                Assert.Contains("SettingsPage_Loaded", ReadStore("LittleWatson.txt"));

                string start = phone.Do("launch");
                Assert.Contains("messagebox: Problem Report |", start);
                Assert.Contains("launched: EmailComposeTask", start);
                // After one offer the report is not shown again on a later launch.
                Assert.DoesNotContain("Problem Report", phone.Do("close", "launch"));
            }
        }

        /// <summary>
        /// The settings JSON fragment that marks the start page package as unpacked successfully;
        /// it is matched as a substring of the stored file.
        /// </summary>
        private const string UpdateDone = "\"OTAStartpageStateSetting\",\"Type\":\"System.String, System.Private.CoreLib\",\"Value\":\"success\"";

        /// <summary>A fresh phone past the first run, once its quick links are filled (the first-run thread is done).</summary>
        private HostSession Started()
        {
            // The "Vendor Portal" quick link shows once the first-run thread has filled the quick
            // links.
            HostSession phone = HostSession.Started(m_servers.Servers);
            phone.Until("DisplayNameLabel \"Vendor Portal\"");
            return phone;
        }

        private static void UntilStored(HostSession phone, string text)
        {
            // The stored settings are read again for each check, until the fragment appears.
            phone.Until(() => ReadStore("__ApplicationSettings").Contains(text), "stored: " + text);
        }

        private static void Open(HostSession phone, string url, string expected)
        {
            // Types the address into the main address bar, submits it with Enter, then waits for
            // the expected screen text.
            phone.Do("type EnterURLTextBox " + url, "key EnterURLTextBox Enter");
            phone.Until(expected);
        }


        /// <summary>
        /// Takes the number before " KB" in a quoted label. For example, DataUsageWifiData "7 KB"
        /// gives 7. If there is no match, the group is empty and long.Parse throws, which fails the
        /// test.
        /// </summary>
        private static long Kb(string screen, string name)
        {
            return long.Parse(Regex.Match(screen, name + " \"([0-9]+) KB\"").Groups[1].Value);
        }

        /// <summary>The stored device id and key, once the app is closed (as they are saved then): ones the servers issued.</summary>
        private string DeviceId(HostSession phone)
        {
            // The app is closed first, because the device is saved then.
            phone.Do("close");
            string device = HostSession.StoredDevice();
            // An id not in the servers' issued list fails the test here.
            Assert.Contains(device, m_servers.IssuedDevices());
            return device;
        }

        /// <summary>A stored file, read when the app's threads are not writing it.</summary>
        private static string ReadStore(string path)
        {
            // Opening fails while an app thread still has the file open for writing. Failures at
            // tries 0 to 19 sleep 100 ms each, about 2 s in all. At tries 20 the filter is false,
            // so the exception propagates.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                    using (StreamReader r = new StreamReader(store.OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.Read)))
                    {
                        return r.ReadToEnd();
                    }
                }
                catch (IsolatedStorageException) when (tries < 20)
                {
                    Thread.Sleep(100);
                }
            }
        }

        private static void WriteStore(string path, string text)
        {
            // FileMode.Create replaces the whole file, so the written text becomes the entire
            // settings list.
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (StreamWriter w = new StreamWriter(store.OpenFile(path, FileMode.Create, FileAccess.Write)))
            {
                w.Write(text);
            }
        }
    }
}
