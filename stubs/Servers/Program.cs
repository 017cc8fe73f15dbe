// Runs the replacement servers on their own: `dotnet run --project stubs/Servers` prints the ports and the host map,
// then waits for Ctrl+C.
using System;
using System.Collections.Generic;
using System.Threading;

namespace StubServers
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            using (Servers servers = Servers.Start(new ServerSettings()))
            {
                Console.WriteLine("ACA/proxy  http 127.0.0.1:" + servers.AcaPort + "  https 127.0.0.1:" + servers.AcaSecurePort);
                Console.WriteLine("WASP       http 127.0.0.1:" + servers.WaspPort + "  https 127.0.0.1:" + servers.WaspSecurePort);
                Console.WriteLine("Origin     http 127.0.0.1:" + servers.OriginPort + "  https 127.0.0.1:" + servers.OriginSecurePort);
                Console.WriteLine("Sign-in    http 127.0.0.1:" + servers.SignInPort);
                foreach (KeyValuePair<string, string> pair in servers.HostMap)
                {
                    Console.WriteLine("  " + pair.Key + " -> " + pair.Value);
                }
                Console.WriteLine("Data folder " + servers.DataFolder);
                Console.WriteLine("Press Ctrl+C to stop.");

                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.WaitOne();
            }
        }
    }
}
