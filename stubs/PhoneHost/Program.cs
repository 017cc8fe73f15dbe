// The phone host: starts the servers' replacement in this process, launches the app and reads user actions from
// standard input (the commands the README lists), printing what the screen shows.
// Usage: PhoneHost [--reset] [--maker NAME]   (--reset: a fresh phone, with empty isolated storage)
using System;
using System.Collections;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Reflection;
using System.Runtime.Loader;
using StubServers;

namespace PhoneHost
{
    /// <summary>The app's runs on one phone: each launch in a load context of its own (a new process on the phone).</summary>
    public class PhoneProcess : IDisposable
    {
        private readonly TextWriter m_out;
        private readonly Servers m_servers;
        private object m_phone;
        private IList m_tiles;

        public PhoneProcess(TextWriter output, Servers servers)
        {
            m_out = output;
            m_servers = servers;
            ServicePointManager.ServerCertificateValidationCallback = servers.IsOwnCertificate;
        }

        /// <summary>The device maker of the device profile ("NOKIA" by default).</summary>
        public string Maker { get; set; }

        /// <summary>Wipes the phone's isolated storage (the app as just installed).</summary>
        public static void Reset()
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                foreach (string d in store.GetDirectoryNames("*")) DeleteDirectory(store, d);
                foreach (string f in store.GetFileNames("*")) store.DeleteFile(f);
            }
        }

        private static void DeleteDirectory(IsolatedStorageFile store, string dir)
        {
            foreach (string d in store.GetDirectoryNames(dir + "/*")) DeleteDirectory(store, dir + "/" + d);
            foreach (string f in store.GetFileNames(dir + "/*")) store.DeleteFile(dir + "/" + f);
            store.DeleteDirectory(dir);
        }

        public void Launch(string startUri = null)
        {
            if (m_phone != null) Close();
            AssemblyLoadContext context = new PhoneLoadContext(Path.GetDirectoryName(typeof(PhoneProcess).Assembly.Location));
            Assembly host = context.LoadFromAssemblyPath(typeof(Phone).Assembly.Location);
            m_phone = Activator.CreateInstance(host.GetType(typeof(Phone).FullName));
            Call("Launch", m_out, new Func<Uri, Uri>(m_servers.MapUri), m_servers.AcaPort, m_servers.AcaSecurePort, m_servers.WaspPort,
                m_servers.WaspSecurePort, Maker, startUri, m_tiles);
        }

        public void Close()
        {
            if (m_phone == null) return;
            m_tiles = (IList)Call("Close");
            m_phone = null;
            m_out.WriteLine("app closed");
        }

        /// <summary>One command line; close, launch and tile start and end the app's runs, the rest go to the app.</summary>
        public void Execute(string line)
        {
            string[] a = line.Trim().Split(' ');
            switch (a[0])
            {
                case "close":
                    Close();
                    return;
                case "launch":
                    Launch();
                    return;
                case "tile":
                    Close();
                    string[] tile = (string[])m_tiles[int.Parse(a[1])];
                    Launch(tile[0]);
                    return;
            }
            if (m_phone == null)
            {
                m_out.WriteLine("the app is not running (launch)");
                return;
            }
            Call("Execute", line);
            if (!(bool)m_phone.GetType().GetProperty("Running").GetValue(m_phone))
            {
                m_tiles = (IList)Call("Close");
                m_phone = null;
            }
        }

        private object Call(string method, params object[] args)
        {
            try
            {
                return m_phone.GetType().GetMethod(method).Invoke(m_phone, args);
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public void Dispose()
        {
            if (m_phone != null) Close();
        }

        /// <summary>Loads the app and the phone stand-in afresh; the framework and the servers stay shared.</summary>
        private class PhoneLoadContext : AssemblyLoadContext
        {
            private readonly string m_dir;

            public PhoneLoadContext(string dir) : base("phone")
            {
                m_dir = dir;
            }

            protected override Assembly Load(AssemblyName name)
            {
                string path = Path.Combine(m_dir, name.Name + ".dll");
                if (name.Name == "Servers" || name.Name == "PhoneHost.Shared" || !File.Exists(path)) return null;
                return LoadFromAssemblyPath(path);
            }
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            string maker = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--reset") PhoneProcess.Reset();
                if (args[i] == "--maker" && i + 1 < args.Length) maker = args[++i];
            }
            using (Servers servers = Servers.Start(new ServerSettings()))
            using (PhoneProcess phone = new PhoneProcess(Console.Out, servers) { Maker = maker })
            {
                Console.WriteLine("servers on 127.0.0.1: proxy " + servers.AcaPort + ", wasp " + servers.WaspPort + ", origin " + servers.OriginPort);
                phone.Launch();
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                    Console.WriteLine("> " + line);
                    if (line.Trim() == "quit") break;
                    phone.Execute(line);
                }
            }
            // The app's process ends with the app, whatever threads it left running.
            Environment.Exit(0);
            return 0;
        }
    }
}
