/*
 * Drives the phone app through HostSession against the shared stub servers and checks what it
 * shows for script dialogs, the basic-auth panel, the bad-certificate panel, an http-to-https
 * redirect, the device handshake and its repair, and downloads. Each test types an address and
 * uses Until to wait for text in the dumped screen. It then taps controls and asserts on screen
 * text, page dumps, stored settings, or files that the app or the servers wrote. Settings are read
 * or written only while the app is closed, with Unload around each access so no cached copy is
 * used. Because of the xUnit "Servers" collection, these tests do not run in parallel with the
 * other tests that share those servers.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using StubServers;
using Xunit;

namespace Elvelix.Tests
{
    /// <summary>
    /// Through PhoneHost: the proxy's questions (script dialogs, sign-in, bad certificates, SSL redirects), its token
    /// handshake, and downloads to the phone and to SkyDrive.
    /// </summary>
    [Collection("Servers")]
    public class DialogsAndDownloadsTests
    {
        /// <summary>
        /// Written as AcaDeviceKeySetting to replace the stored device key before a relaunch.
        /// </summary>
        private const string WrongKey = "bm90IHRoZSBrZXkgdGhlIHByb3h5IGdhdmU=";
        /// <summary>
        /// The shared servers from the collection fixture; tests that change their switches
        /// (DenyDevices, HoldHandshakes) restore them in finally so later tests are unaffected.
        /// </summary>
        private readonly ServersFixture m_servers;

        public DialogsAndDownloadsTests(ServersFixture servers)
        {
            m_servers = servers;
        }

        [Fact]
        public void ScriptDialogAnswersReachThePage()
        {
            // The answers go in order (alert, confirm, prompt), and Until waits for each next
            // message before it is answered.
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com/dialogs.html", "PopupAlertPanelMessage \"Welcome to the harbour!\"");
                phone.Do("tap PopupAlertPanelYes");
                phone.Until("PopupConfirmPanelMessage \"Do you want a boat trip?\"");
                phone.Do("tap PopupConfirmPanelYes");
                phone.Until("PopupPromptPanelMessage \"What is your name?\"");
                // The prompt's text box is filled before the Yes tap that submits it; the page
                // then writes the answers into its content, which the web dump checks.
                phone.Do("type PromptTextBox Ahab", "tap PopupPromptPanelYes");
                phone.Until("WebBrowser {Script dialogs}");
                string page = phone.Do("web dump");
                Assert.Contains("Boat trip: yes", page);
                Assert.Contains("Name: Ahab", page);
                // No "Grid Popups" in the dump means the dialog overlay closed after the last
                // answer.
                Assert.DoesNotContain("Grid Popups", phone.Screen());
            }
        }

        [Fact]
        public void SignInOpensTheMembersPageAndCancelStays()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                phone.Do("web tap \"a[href$='/private/']\"");
                phone.Until("BasicAuthPanelTitle \"sign in\"");
                // The 300 ms wait lets the cancel be handled before the screen is dumped.
                phone.Do("tap BasicAuthPanelNo", "wait 300");
                string screen = phone.Screen();
                Assert.DoesNotContain("BasicAuthPanel", screen);
                Assert.Contains("WebBrowser {Example Home}", screen);

                // Asked again (a plain request after the cancel), the right name and password open the page.
                phone.Do("web tap \"a[href$='/private/']\"");
                phone.Until("BasicAuthPanelTitle \"sign in\"");
                phone.Do("type BasicAuthUname guest", "type BasicAuthPass secret", "tap BasicAuthPanelYes");
                phone.Until("WebBrowser {Members area}");
                Assert.Contains("meeting is on Friday", phone.Do("web dump"));
            }
        }

        [Fact]
        public void UntrustedCertificateGoesBackOrOn()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                phone.Do("web tap \"a[href$='badcert.example.com/']\"");
                phone.Until("PopupConfirmBadCertificatePanel");
                // Going back must leave the home page in place, with no navigation to the
                // bad-certificate site.
                phone.Do("tap GoBackLink", "wait 300");
                string screen = phone.Screen();
                Assert.DoesNotContain("PopupConfirmBadCertificatePanel", screen);
                Assert.Contains("WebBrowser {Example Home}", screen);

                phone.Do("web tap \"a[href$='badcert.example.com/']\"");
                phone.Until("PopupConfirmBadCertificatePanel");
                phone.Do("tap ContinueLink");
                // After continuing, the address bar must show the https address of the site whose
                // certificate was refused.
                screen = phone.Until("WebBrowser {Partner site}");
                Assert.Contains("TextBox Text \"https://badcert.example.com/\"", screen);
            }
        }

        [Fact]
        public void HttpPageMovedToHttpsLoadsThroughTheSecureEndpoint()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                // /login moves to https://secure.example.com/login.html; the proxy only fetches https on its secure endpoint.
                phone.Do("web tap \"a[href$='/login']\"");
                string screen = phone.Until("WebBrowser {Sign in}");
                // The address bar shows the redirect target rather than the http address that was
                // tapped.
                Assert.Contains("TextBox Text \"https://secure.example.com/login.html\"", screen);
            }
        }

        [Fact]
        public void RefusedKeyAndSkewedClockAreMendedByTheProxy()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                // The app saves the device id and key when it closes, so StoredDevice is only read
                // after a close.
                phone.Do("close");
                string old = HostSession.StoredDevice();
                // IssuedDevices holds "id key" lines, the same format as StoredDevice, so a
                // whole-line match checks both the id and the key.
                Assert.Contains(old, m_servers.IssuedDevices());
                // The stored key is one the proxy never gave, and the phone's clock is an hour ahead.
                Store("AcaDeviceKeySetting", WrongKey);
                // The offset is in milliseconds (3600000 ms is one hour) and is stored as a long
                // because it is read back below as a long.
                Store("AcaDeviceOffsetSetting", 3600000L);
                // The relaunch picks up the edited settings, and opening a page makes the app use
                // the wrong key and the skewed clock.
                phone.Do("launch");
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                phone.Do("close");

                // A new id and key, as the servers issued them.
                string device = HostSession.StoredDevice();
                // Only the id field before the space is compared, so a new id must have been
                // issued.
                Assert.NotEqual(old.Split(' ')[0], device.Split(' ')[0]);
                Assert.Contains(device, m_servers.IssuedDevices());
                // The repaired offset must lie within ±120000 ms (two minutes), far from the hour
                // written above.
                Assert.InRange((long)HostSession.Setting("AcaDeviceOffsetSetting"), -120000L, 120000L);
            }
        }

        [Fact]
        public void KeptTabStoresTheKeyOfNewServers()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
            }
            // The first session has been disposed, so the app is closed and the key it saved can
            // be read.
            string key = (string)HostSession.Setting("AcaDeviceKeySetting");
            // Launched again on servers that never gave the stored key: the kept tab is refused and handshakes.
            using (Servers servers = Servers.Start(new ServerSettings()))
            using (HostSession phone = new HostSession(servers, reset: false))
            {
                phone.Do("tap UrlBarMultiWindowButton", "tap SecondWindowThumbnail");
                phone.Until("WebBrowser {Example Home}");
            }
            // Loading the kept tab made the app save a new key.
            Assert.NotEqual(key, (string)HostSession.Setting("AcaDeviceKeySetting"));
        }

        [Fact]
        public void DeniedDeviceIsTold()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                // Set after the first-run screens; it is restored in finally so a failed assert
                // does not leave the shared servers denying devices in later tests.
                m_servers.Servers.DenyDevices = true;
                try
                {
                    // Until with from reads only output printed after this index, so an earlier
                    // message box cannot match.
                    int start = phone.Output.Length;
                    phone.Do("type EnterURLTextBox www.example.com", "key EnterURLTextBox Enter");
                    string said = phone.Until("messagebox:", from: start);
                    Assert.Contains("The security key did not match.", said);
                    Assert.DoesNotContain("Example Home", phone.Screen());
                }
                finally
                {
                    m_servers.Servers.DenyDevices = false;
                }
            }
        }

        [Fact]
        public void TypedAddressWaitsForThePendingHandshake()
        {
            // Not created with Started, so the first-run screens run only after handshakes are
            // held and the app's first handshake is the one that waits.
            using (HostSession phone = new HostSession(m_servers.Servers))
            {
                m_servers.Servers.HoldHandshakes = true;
                try
                {
                    phone.FirstRun();
                    phone.Do("type EnterURLTextBox www.example.com", "key EnterURLTextBox Enter");
                    // While the handshake is held, the typed address waits behind it:
                    // SecureRequestPanel shows and the page does not.
                    string screen = phone.Until("SecureRequestPanel");
                    Assert.DoesNotContain("Example Home", screen);
                }
                finally
                {
                    m_servers.Servers.HoldHandshakes = false;
                }
                // Releasing the handshake lets the waiting address load, and the panel must be
                // gone by then.
                string after = phone.Until("WebBrowser {Example Home}");
                Assert.DoesNotContain("SecureRequestPanel", after);
            }
        }

        [Fact]
        public void FileLinkGoesToSkyDrive()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                string saved = Path.Combine(m_servers.Servers.SkyDriveFolder, "notes.txt");
                // Any earlier copy is deleted so the read below sees only this download.
                File.Delete(saved);
                Open(phone, "www.example.com", "WebBrowser {Example Home}");
                phone.Do("web tap \"a[href$='notes.txt']\"");
                phone.Until("DownloadFilename \"notes.txt\"");
                // Cancel closes the download panel without saving; the link is then tapped again
                // for each next case.
                phone.Do("tap cancel");
                Assert.DoesNotContain("DownloadDecision", phone.Screen());
                phone.Do("web tap \"a[href$='notes.txt']\"");
                phone.Until("DownloadFilename \"notes.txt\"");
                // A tap beside the panel closes it too.
                phone.Do("tap DownloadDecision");
                Assert.DoesNotContain("DownloadDecision", phone.Screen());

                phone.Do("web tap \"a[href$='notes.txt']\"");
                phone.Until("DownloadFilename \"notes.txt\"");
                // The upload lands in the stub servers' SkyDriveFolder as notes.txt, and its text
                // must start as served.
                phone.Do("tap DownloadToSkydriveButton");
                phone.Until("ToastMessageMessage \"File saved to SkyDrive.\"");
                Assert.StartsWith("Visitor notes", File.ReadAllText(saved));
                // Closing makes the app save its settings, so the data-used counter can then be
                // read.
                phone.Do("close");
                Assert.True((long)HostSession.Setting("TotalSkydriveDataUsedSetting") > 0);
            }
        }

        [Fact]
        public void HeldImageGoesToThePhoneAndToSkyDrive()
        {
            using (HostSession phone = HostSession.Started(m_servers.Servers))
            {
                string saved = Path.Combine(m_servers.Servers.SkyDriveFolder, "harbour.jpg");
                File.Delete(saved);
                Open(phone, "www.example.com/gallery.html", "WebBrowser {Gallery}");
                // Holding the image opens its context menu, and menu picks the save-to-phone item.
                phone.Do("web hold \"img[alt='The harbour at dawn']\"", "menu \"save image to phone\"");
                phone.Until("ToastMessageMessage \"Image saved to the phone.\"");

                phone.Do("web hold \"img[alt='The harbour at dawn']\"", "menu \"save image to SkyDrive\"");
                phone.Until("ToastMessageMessage \"File saved to SkyDrive.\"");
                phone.Do("close");

                // The phone's copy is read from Downloads/harbour.jpg in isolated storage after
                // the app closed; it must be over 1000 bytes and equal byte for byte to the
                // uploaded copy.
                byte[] onPhone;
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                using (Stream file = store.OpenFile("Downloads/harbour.jpg", FileMode.Open, FileAccess.Read))
                using (MemoryStream copy = new MemoryStream())
                {
                    file.CopyTo(copy);
                    onPhone = copy.ToArray();
                }
                Assert.True(onPhone.Length > 1000);
                Assert.Equal(File.ReadAllBytes(saved), onPhone);
                Assert.True((long)HostSession.Setting("TotalImageDownloadDataUsedSetting") > 0);
                Assert.True((long)HostSession.Setting("TotalSkydriveDataUsedSetting") > 0);
            }
        }

        /// <summary>
        /// Types the address, presses Enter and waits until shown appears in the screen dump,
        /// failing after Until's default 15000 ms.
        /// </summary>
        private static void Open(HostSession phone, string address, string shown)
        {
            phone.Do("type EnterURLTextBox " + address, "key EnterURLTextBox Enter");
            phone.Until(shown);
        }

        /// <summary>Stores an app setting while the app is closed.</summary>
        private static void Store(string key, object value)
        {
            // Unloading before and after makes the write start from the file's current contents
            // and keeps a cached copy from carrying over to the app or to later reads.
            IsolatedStorageSettings.Unload();
            IsolatedStorageSettings.ApplicationSettings[key] = value;
            IsolatedStorageSettings.ApplicationSettings.Save();
            IsolatedStorageSettings.Unload();
        }
    }
}
