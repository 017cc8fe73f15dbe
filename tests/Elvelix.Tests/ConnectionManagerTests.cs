/*
 * Tests the request queue of ConnectionManager against a loopback TCP server that reads one
 * request per connection, records the path from its request line and never replies, so every
 * started request stays running. Each test queues WebRequestData wrappers around HttpWebRequest
 * and polls the recorded paths with StartedAfter to see which requests were sent. Slots are freed
 * with Stop, and the tests then call runRequests so a waiting request can take the freed slot. The
 * last test uses a port with nothing listening instead, so each request fails at once and its
 * callback calls Remove on a pool thread while the test thread keeps queuing.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ConnectionManager;
using Xunit;

namespace Elvelix.Tests
{
    /// <summary>The connection queue: priority order, the cap of three running requests, Stop by tab.</summary>
    public class ConnectionManagerTests : IDisposable
    {
        /// <summary>
        /// Bound to port 0 so the system picks a free port; Request reads the chosen port back from
        /// LocalEndpoint.
        /// </summary>
        private readonly TcpListener m_listener;
        /// <summary>
        /// Paths of the requests the server has read, without the leading slash, in arrival order;
        /// written by the accept thread and read by the test thread, so every access takes its
        /// lock.
        /// </summary>
        private readonly List<string> m_started = new List<string>();
        /// <summary>
        /// Accepted connections are kept open so their requests stay active until Dispose closes
        /// them.
        /// </summary>
        private readonly List<TcpClient> m_clients = new List<TcpClient>();

        public ConnectionManagerTests()
        {
            // A server that records each request line and never answers, so started requests stay active.
            m_listener = new TcpListener(IPAddress.Loopback, 0);
            m_listener.Start();
            // A background thread, so a loop still blocked in AcceptTcpClient cannot keep the test
            // process alive.
            new Thread(() =>
            {
                // The loop ends when Dispose stops the listener: the blocked accept or read then
                // throws, and the empty catch swallows it.
                try
                {
                    while (true)
                    {
                        TcpClient c = m_listener.AcceptTcpClient();
                        lock (m_clients) m_clients.Add(c);
                        byte[] buf = new byte[4096];
                        // A single Read is taken to hold the whole request line; for "GET /high
                        // HTTP/1.1" the second space-separated field is "/high", recorded as
                        // "high".
                        int n = c.GetStream().Read(buf, 0, buf.Length);
                        string line = Encoding.ASCII.GetString(buf, 0, n).Split('\n')[0];
                        lock (m_started) m_started.Add(line.Split(' ')[1].TrimStart('/'));
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Stopping the listener ends the accept thread; closing the clients drops the
            // connections of requests still waiting for a reply.
            m_listener.Stop();
            lock (m_clients) foreach (TcpClient c in m_clients) c.Close();
        }

        /// <summary>
        /// The callback adds the IAsyncResult to results under a lock, because callbacks run on
        /// threads other than the test's.
        /// </summary>
        private WebRequestData Request(string name, int priority, int tab, List<IAsyncResult> results)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + ((IPEndPoint)m_listener.LocalEndpoint).Port + "/" + name);
            return new WebRequestData
            {
                webRequest = r,
                priority = priority,
                tabNumber = tab,
                callback = ar => { lock (results) results.Add(ar); }
            };
        }

        /// <summary>
        /// Polls every 20 ms for up to 10 s until at least count paths are recorded, then waits 200
        /// ms more so a request that should not have started has time to appear. A timeout does not
        /// fail here; the caller's asserts do. It returns a copy, so later arrivals do not change
        /// it.
        /// </summary>
        private List<string> StartedAfter(int count)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < end)
            {
                lock (m_started) if (m_started.Count >= count) break;
                Thread.Sleep(20);
            }
            Thread.Sleep(200);
            lock (m_started) return new List<string>(m_started);
        }

        [Fact]
        public void RunsThreeAtOnceThenTheHighestPriorityFirst()
        {
            ConnectionManager.ConnectionManager cm = new ConnectionManager.ConnectionManager();
            List<IAsyncResult> results = new List<IAsyncResult>();
            // a, b and c go first at priority 1 and take the three slots; low (1), high (7) and
            // mid (4) are then left waiting.
            WebRequestData a = Request("a", 1, 0, results);
            cm.AddToQueue(a);
            cm.AddToQueue(Request("b", 1, 0, results));
            cm.AddToQueue(Request("c", 1, 0, results));
            cm.AddToQueue(Request("low", 1, 0, results));
            cm.AddToQueue(Request("high", 7, 0, results));
            cm.AddToQueue(Request("mid", 4, 0, results));

            // Only three run; the others wait.
            Assert.Equal(3, StartedAfter(3).Count);

            // Stopping one frees its slot: the highest-priority waiting request runs next.
            cm.Stop(a);
            // With a stopped and its slot freed, exactly one waiting request may start here, and
            // it must be the highest-priority one.
            cm.runRequests();
            // The order among the first three arrivals is not fixed, so Sorted orders only those;
            // the fourth must be high (priority 7, above mid's 4 and low's 1). Exact equality also
            // fails if a fifth request started.
            Assert.Equal(new[] { "a", "b", "c", "high" }, Sorted(StartedAfter(4), 3));
        }

        [Fact]
        public void StopByTabDropsItsQueuedAndRunningRequests()
        {
            ConnectionManager.ConnectionManager cm = new ConnectionManager.ConnectionManager();
            List<IAsyncResult> results = new List<IAsyncResult>();
            // In queue order t1a, t2a and t1b take the three slots; t1c and t2b wait at the same
            // priority 5.
            cm.AddToQueue(Request("t1a", 5, 1, results));
            cm.AddToQueue(Request("t2a", 5, 2, results));
            cm.AddToQueue(Request("t1b", 5, 1, results));
            cm.AddToQueue(Request("t1c", 5, 1, results));
            cm.AddToQueue(Request("t2b", 5, 2, results));
            // The returned list is not needed; this only waits until three requests have started.
            StartedAfter(3);

            // Tab 1's two running requests are aborted and its queued one dropped: tab 2's waiting request runs.
            cm.Stop(1);
            cm.runRequests();
            // Once Stop(1) drops tab 1's requests, t2b is the only waiting request left, so it
            // must fill a slot and t1c must never reach the server.
            List<string> started = StartedAfter(4);
            Assert.Contains("t2b", started);
            Assert.DoesNotContain("t1c", started);
        }

        [Fact]
        public void RequestsFinishedOnPoolThreadsWhileOthersAreQueuedAllRun()
        {
            // Each request's response callback ends it with Remove on a pool thread, as the clients do, while this thread
            // queues more. A port nobody listens on answers each request at once with a refusal.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            // Binding port 0 and stopping at once yields a loopback port with nothing listening on
            // it.
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            ConnectionManager.ConnectionManager cm = new ConnectionManager.ConnectionManager();
            List<Exception> errors = new List<Exception>();
            int finished = 0;
            // 5000 requests, with priorities cycling 0 to 7 (i % 8); the tab number keeps its
            // default.
            for (int i = 0; i < 5000; i++)
            {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/" + i);
                cm.AddToQueue(new WebRequestData
                {
                    webRequest = r,
                    priority = i % 8,
                    callback = ar =>
                    {
                        try
                        {
                            try
                            {
                                // EndGetResponse rethrows the refusal as a WebException, which is
                                // expected. Any other exception, including one from Remove, is
                                // collected in errors.
                                r.EndGetResponse(ar);
                            }
                            catch (WebException)
                            {
                            }
                            // Remove frees this request's slot so queued requests can start.
                            cm.Remove(ar);
                        }
                        catch (Exception e)
                        {
                            lock (errors) errors.Add(e);
                        }
                        // Incremented whether or not Remove threw, so finished counts callbacks
                        // that ran.
                        Interlocked.Increment(ref finished);
                    }
                });
            }
            DateTime end = DateTime.UtcNow.AddSeconds(30);
            // Polls for up to 30 s; Volatile.Read sees the increments made on pool threads.
            while (Volatile.Read(ref finished) < 5000 && DateTime.UtcNow < end)
            {
                Thread.Sleep(20);
            }
            // Together these require that no callback threw and that all 5000 callbacks ran, so
            // every queued request was started.
            Assert.Empty(errors);
            Assert.Equal(5000, Volatile.Read(ref finished));
        }

        /// <summary>
        /// Sorts the first firstSorted entries ordinally and keeps the rest in arrival order; for
        /// example [c, a, b, high] with 3 gives [a, b, c, high]. GetRange throws if started holds
        /// fewer than firstSorted entries.
        /// </summary>
        private static string[] Sorted(List<string> started, int firstSorted)
        {
            List<string> head = started.GetRange(0, firstSorted);
            head.Sort(StringComparer.Ordinal);
            head.AddRange(started.GetRange(firstSorted, started.Count - firstSorted));
            return head.ToArray();
        }
    }
}
