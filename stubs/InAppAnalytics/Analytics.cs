// Stand-in for Nokia.InAppAnalytics: the analytics session and its events are recorded in memory (Analytics.Recorded),
// nothing is sent; the host and the tests read the records.
using System;
using System.Collections.Generic;

namespace Nokia.InAppAnalytics
{
    public enum ClientType
    {
        Production
    }

    /// <summary>One recorded call: what happened (Start, Stop, Activate, Deactivate or an event type), on which screen.</summary>
    public class AnalyticsRecord
    {
        public string Kind { get; internal set; }
        public string Screen { get; internal set; }
        public string Name { get; internal set; }
        public IDictionary<string, string> Data { get; internal set; }
        public DateTime Time { get; internal set; }

        public override string ToString()
        {
            string s = Kind + " " + Screen;
            if (Name != null) s += ": " + Name;
            if (Data != null && Data.Count > 0)
            {
                List<string> pairs = new List<string>();
                foreach (KeyValuePair<string, string> p in Data) pairs.Add(p.Key + "=" + p.Value);
                s += " {" + string.Join(", ", pairs) + "}";
            }
            return s;
        }
    }

    public class Analytics
    {
        public enum EventTypes
        {
            Click
        }

        private static readonly object s_lock = new object();
        private static Analytics s_instance;

        /// <summary>Everything the app reported, oldest first (lock on it to read while the app runs).</summary>
        public static readonly List<AnalyticsRecord> Recorded = new List<AnalyticsRecord>();

        private Analytics()
        {
        }

        public string ApplicationId { get; private set; }
        public string ApplicationName { get; private set; }
        public string ApplicationVersion { get; private set; }
        public ClientType ClientType { get; private set; }
        public IDictionary<string, string> ApplicationParameters { get; private set; }
        public int MinimumBundleSize { get; set; }

        /// <summary>The one analytics instance of the app (made on the first call).</summary>
        public static Analytics Instance(string applicationId, string applicationName, string applicationVersion, ClientType clientType)
        {
            lock (s_lock)
            {
                if (s_instance == null) s_instance = new Analytics();
                s_instance.ApplicationId = applicationId;
                s_instance.ApplicationName = applicationName;
                s_instance.ApplicationVersion = applicationVersion;
                s_instance.ClientType = clientType;
                return s_instance;
            }
        }

        public void Initialize(IDictionary<string, string> applicationParameters, IDictionary<string, string> deviceParameters,
            IDictionary<string, string> userParameters, string serverUrl, string proxyUrl)
        {
            ApplicationParameters = applicationParameters;
        }

        public void Start(string screen, IDictionary<string, string> sessionParameters)
        {
            Record("Start", screen, null, sessionParameters);
        }

        public void Stop(string screen)
        {
            Record("Stop", screen, null, null);
        }

        public void LogEvent(EventTypes eventType, string screen, string eventName, IDictionary<string, string> customData)
        {
            Record(eventType.ToString(), screen, eventName, customData);
        }

        public static void Activate(string screen)
        {
            Record("Activate", screen, null, null);
        }

        public static void Deactivate(string screen)
        {
            Record("Deactivate", screen, null, null);
        }

        private static void Record(string kind, string screen, string name, IDictionary<string, string> data)
        {
            AnalyticsRecord r = new AnalyticsRecord
            {
                Kind = kind,
                Screen = screen,
                Name = name,
                Data = data == null ? null : new Dictionary<string, string>(data),
                Time = DateTime.Now
            };
            lock (Recorded)
            {
                Recorded.Add(r);
            }
        }
    }
}
