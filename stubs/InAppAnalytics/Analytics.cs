// Stand-in for Nokia.InAppAnalytics: the analytics session and its events are taken and dropped; nothing is sent.
using System;
using System.Collections.Generic;

namespace Nokia.InAppAnalytics
{
    /// <summary>
    /// One lock-guarded Analytics instance keeps the identity from the latest Instance call and the
    /// application parameters from Initialize, and every other argument goes unused.
    /// </summary>
    public enum ClientType
    {
        Production
    }

    public class Analytics
    {
        public enum EventTypes
        {
            Click
        }

        private static readonly object s_lock = new object();
        private static Analytics s_instance;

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
        }

        public void Stop(string screen)
        {
        }

        public void LogEvent(EventTypes eventType, string screen, string eventName, IDictionary<string, string> customData)
        {
        }

        public static void Activate(string screen)
        {
        }

        public static void Deactivate(string screen)
        {
        }
    }
}
