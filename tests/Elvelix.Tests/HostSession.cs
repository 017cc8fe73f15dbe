using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Text;
using PhoneHost;
using StubServers;
using Xunit;

namespace Elvelix.Tests
{
    /// <summary>A phone as PhoneHost runs it, on the shared servers: commands in, printed screen out.</summary>
    public sealed class HostSession : IDisposable
    {
        private readonly StringWriter m_out = new StringWriter();
        private readonly PhoneProcess m_phone;

        /// <summary>A freshly installed app (empty isolated storage unless reset is false), launched unless told not to.</summary>
        public HostSession(Servers servers, string maker = null, bool launch = true, bool reset = true)
        {
            if (reset) PhoneProcess.Reset();
            m_phone = new PhoneProcess(TextWriter.Synchronized(m_out), servers) { Maker = maker };
            if (launch) m_phone.Launch();
        }

        /// <summary>Carries out the commands and returns what they printed.</summary>
        public string Do(params string[] commands)
        {
            int start = Output.Length;
            foreach (string c in commands) m_phone.Execute(c);
            return Output.Substring(start);
        }

        public string Screen()
        {
            return Do("dump");
        }

        /// <summary>Everything printed since the phone started.</summary>
        public string Output
        {
            get { return m_out.ToString(); }
        }

        /// <summary>A freshly installed app, launched and past the first-run screens.</summary>
        public static HostSession Started(Servers servers)
        {
            HostSession phone = new HostSession(servers);
            phone.FirstRun();
            return phone;
        }

        /// <summary>Accepts the EULA and goes through the first-run tips.</summary>
        public void FirstRun()
        {
            Do("tap accept", "tap next", "tap next", "tap next", "tap done");
        }

        /// <summary>
        /// Lets the phone run until what the command prints (the screen by default), or what was printed from index from of
        /// Output on, shows the text; returns that.
        /// </summary>
        public string Until(string text, string command = "dump", int ms = 15000, int from = -1)
        {
            for (int waited = 0; ; waited += 200)
            {
                string seen = from >= 0 ? Output.Substring(from) : Do(command);
                if (seen.Contains(text))
                {
                    return seen;
                }
                Assert.True(waited < ms, "not shown: " + text + "\n" + seen);
                Do("wait 200");
            }
        }

        /// <summary>Lets the phone run until the condition holds (what the app stored, say); fails after ms.</summary>
        public void Until(Func<bool> condition, string what, int ms = 15000)
        {
            for (int waited = 0; !condition(); waited += 200)
            {
                Assert.True(waited < ms, "not done: " + what);
                Do("wait 200");
            }
        }

        /// <summary>Whether the phone's isolated storage holds the file.</summary>
        public static bool Stored(string path)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return store.FileExists(path);
            }
        }

        /// <summary>
        /// Lets the phone run until the app has saved the device key that the servers issued last, after the issued first
        /// ones (the app's threads outlive a close, so a save must be over before the next test's phone starts).
        /// </summary>
        public void UntilNewDeviceSaved(ServersFixture servers, int issued)
        {
            Until(() =>
            {
                string[] lines = servers.IssuedDevices();
                try
                {
                    return lines.Length > issued && StoredDevice().EndsWith(" " + lines[lines.Length - 1].Split(' ')[1]);
                }
                catch (Exception)
                {
                    // The settings are being written.
                    return false;
                }
            }, "a new device key saved");
        }

        /// <summary>
        /// The device id and key the app stored, as "id key" like the lines of the servers' devices.txt, the id unprotected
        /// as App.AppSettings reads it. Read while the app is closed (it saves them then).
        /// </summary>
        public static string StoredDevice()
        {
            byte[] id = (byte[])Setting("AcaDeviceIdSetting");
            return (id == null ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(id, null))) + " " + (string)Setting("AcaDeviceKeySetting");
        }

        /// <summary>One of the app's stored settings (null when it has none), read afresh from its file.</summary>
        public static object Setting(string key)
        {
            IsolatedStorageSettings.Unload();
            IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
            object value = settings.Contains(key) ? settings[key] : null;
            IsolatedStorageSettings.Unload();
            return value;
        }

        public void Dispose()
        {
            m_phone.Dispose();
        }
    }
}
