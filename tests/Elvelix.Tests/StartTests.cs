/*
 * Drives a simulated phone through HostSession against the shared servers of the "Servers"
 * collection, checking what a first launch shows, what it stores in the background and what a
 * relaunch shows. The first test counts the issued devices before starting, walks the EULA and
 * tips popups, then reads the app's isolated storage once the background work is done. The second
 * starts on a phone from another maker and expects only the unsupported-device popup.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using Xunit;

namespace Elvelix.Tests
{
    /// <summary>The start, through PhoneHost: first launch, a later launch, an unsupported device.</summary>
    [Collection("Servers")]
    public class StartTests
    {
        private readonly ServersFixture m_servers;

        public StartTests(ServersFixture servers)
        {
            m_servers = servers;
        }

        [Fact]
        public void FirstLaunchThenRelaunch()
        {
            // Counted before the phone starts, so the wait below is measured against the devices
            // issued before this launch.
            int issued = m_servers.IssuedDevices().Length;
            using (HostSession phone = new HostSession(m_servers.Servers))
            {
                string screen = phone.Screen();
                Assert.Contains("EulaPopupControl", screen);
                phone.Do("tap accept");
                Assert.Contains("TipsPopupControl", phone.Screen());
                // Three nexts and a done walk the tips popup to its end; the start page's label
                // shows only once it has closed.
                phone.Do("tap next", "tap next", "tap next", "tap done");
                screen = phone.Until("DisplayNameLabel \"Vendor Portal\"");
                Assert.DoesNotContain("popup", screen);
                foreach (string link in new[] { "Facebook", "Twitter", "Youtube", "Wikipedia", "Windows Live", "Yahoo" })
                {
                    Assert.Contains("DisplayNameLabel \"" + link + "\"", screen);
                }

                // In the background: the blacklist, the starter feed and the device-ID handshake.
                phone.Until(() => HostSession.Stored("bwlists/magazine-domain-blacklist") && HostSession.Stored("magazine/httpconversations.contoso.examplerss.xml/content"),
                    "blacklist and starter feed");
                phone.UntilNewDeviceSaved(m_servers, issued);
                Assert.Contains("badcert", ReadStore("bwlists/magazine-domain-blacklist"));
                phone.Do("close");
                // The device ID the app stored must be one the servers issued, so the handshake's
                // result is kept after close.
                Assert.Contains(HostSession.StoredDevice(), m_servers.IssuedDevices());
                phone.Do("launch");
                screen = phone.Screen();
                Assert.DoesNotContain("EulaPopupControl", screen);
                // The relaunch skips the EULA and lands on the main pivot's first item, quick
                // links.
                Assert.Contains("Pivot MainPivot [selected 0] {quick links | magazine | saved pages}", screen);
            }
        }

        [Fact]
        public void AnotherMakersDeviceIsTurnedAway()
        {
            using (HostSession phone = new HostSession(m_servers.Servers, maker: "Contoso"))
            {
                string screen = phone.Screen();
                Assert.Contains("UnsupportedDevicePopupControl", screen);
                Assert.DoesNotContain("EulaPopupControl", screen);
                Assert.DoesNotContain("MainPivot", screen);
            }
        }

        /// <summary>
        /// Reads the whole file from the app's user store; with FileMode.Open a missing file throws
        /// rather than returning empty text.
        /// </summary>
        private static string ReadStore(string path)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (StreamReader r = new StreamReader(store.OpenFile(path, FileMode.Open, FileAccess.Read)))
            {
                return r.ReadToEnd();
            }
        }
    }
}
