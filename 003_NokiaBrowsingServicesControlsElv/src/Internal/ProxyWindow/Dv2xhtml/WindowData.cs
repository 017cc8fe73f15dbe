#region Using Directives
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.IO;
using Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.UserAgent;
#endregion

namespace Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.Dv2xhtml
{
    /// <summary>
    /// Data specific to the window hosted by a ProxyWindow instance, stored in a ProxyWindow instance.
    /// </summary>
    public class WindowData
    {
        /// <summary>
        /// Event in EventData that describes an event concerning download progress.
        /// </summary>
        public const int Progress = 1;
        /// <summary>
        /// Event in EventData that describes navigation beginning.
        /// </summary>
        public const int Navigating = 2;
        /// <summary>
        /// Event in EventData that describes navigation having been finished.
        /// </summary>
        public const int Navigated = 3;
        /// <summary>
        /// Event in EventData that describes navigation having been failed.
        /// </summary>
        public const int NavigationFailed = 4;
        /// <summary>
        /// Event in EventData that describes a javascript alert window.
        /// </summary>
        public const int JavaScriptAlert = 5;
        /// <summary>
        /// Event in EventData that describes a javascript confirm window.
        /// </summary>
        public const int JavaScriptConfirm = 6;
        /// <summary>
        /// Event in EventData that describes a javascript prompt window.
        /// </summary>
        public const int JavaScriptPrompt = 7;
        /// <summary>
        /// Event in EventData that describes a javascript confirm window asking whether to continue loading a page with a bad certificate.
        /// </summary>
        public const int JavaScriptConfirmBadCertificate = 8;

        /// <summary>
        /// Content location field of the page to be loaded.
        /// </summary>
        public string ContentLocation { get; set; }
        /// <summary>
        /// Title of the page.
        /// </summary>
        public string PageTitle { get; set; }
        /// <summary>
        /// User agent settings
        /// </summary>
        internal UserAgentProxy UserAgent;
        /// <summary>List of pages used for backwards/forwards navigation.</summary>
        internal List<Page> Fastback;
        /// <summary>List of landmark urls used for backwards navigation.</summary>
        public List<string> History { get; set; }
        /// <summary>Page currently being displayed.</summary>
        internal Page currentPage;
        /// <summary>Thumbnail of the page being displayed.</summary>
        public BitmapImage Thumbnail { get; set; }
        /// <summary>
        /// Set and read by the owning window while it steps back through Fastback; nothing in this
        /// class updates it.
        /// </summary>
        public bool m_navigatingBack;
        /// <summary>True if backwards/forwards navigation is currently occurring.</summary>
        public bool m_loadingBack;
        /// <summary>True if the ProxyWindow instance has been removed from visibility abruptly.</summary>
        public bool Tombstoned { get; set; }
        /// <summary>
        /// Downloading progress, between 0 and 1.
        /// </summary>
        public double LoadProgress { get; set; }
        /// <summary>List of events concerning this instance of window.</summary>
        public List<EventData> Events { get; set; }
        /// <summary>True if the ProxyWindow has been told to stop downloading.
        /// </summary>
        public bool Stopped() { return UserAgent.m_userStopped; }
        /// <summary>The number of images that are currently being requested.</summary>
        public int m_imageCalls;
        /// <summary>The Requested Uri which got replaced or rewritten.</summary>
        public string RequestedUri { get; set; }
        /// <summary>
        /// Only Tombstoned is set here; UserAgent, Fastback, History and Events stay null until the
        /// owner assigns them, so Stopped throws before UserAgent is set.
        /// </summary>
        public WindowData()
        {
            Tombstoned = false;
        }
        /// <summary>
        /// Property to store whether the Page being viewed is Https/Secure.
        /// </summary>
        public bool PageIsSecure
        {
            // Defaults to false until the owner records the current page's security.
            get;
            set;
        }

        /// <summary>
        /// Mimestream containing the content downloaded
        /// </summary>
        public MemoryStream DownloadContentStream
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Describes one event concerning the window being displayed.
    /// </summary>
    public class EventData
    {
        /// <summary>Event type.</summary>
        public int EventType;
        /// <summary>Event arguments describing the event.</summary>
        public ProxyWindowEventArgs Event;

    }
}
