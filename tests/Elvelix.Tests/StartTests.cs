using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.RegularExpressions;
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
            using (HostSession phone = new HostSession(m_servers.Servers))
            {
                string screen = phone.Screen();
                Assert.Contains("EulaPopupControl", screen);
                phone.Do("tap accept");
                Assert.Contains("TipsPopupControl", phone.Screen());
                phone.Do("tap next", "tap next", "tap next", "tap done");
                phone.Do("wait 7000");
                screen = phone.Screen();
                Assert.DoesNotContain("popup", screen);
                foreach (string link in new[] { "Vendor Portal", "Facebook", "Twitter", "Youtube", "Wikipedia", "Windows Live", "Yahoo" })
                {
                    Assert.Contains("DisplayNameLabel \"" + link + "\"", screen);
                }

                // In the background: the device-ID handshake, the blacklist and the starter feed.
                Assert.Contains("badcert", ReadStore("bwlists/magazine-domain-blacklist"));
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    Assert.NotEmpty(store.GetDirectoryNames("magazine/*"));
                }

                phone.Do("close");
                string settings = ReadStore("__ApplicationSettings");
                Assert.Matches("\"AcaDeviceIdSetting\",\"Type\":\"[^\"]*\",\"Value\":\"[^\"]{8,}\"", settings);
                Assert.Matches("\"AcaDeviceKeySetting\",\"Type\":\"[^\"]*\",\"Value\":\"[^\"]{8,}\"", settings);
                phone.Do("launch");
                screen = phone.Screen();
                Assert.DoesNotContain("EulaPopupControl", screen);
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
