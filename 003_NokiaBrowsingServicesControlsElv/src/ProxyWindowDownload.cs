/*
 * Downloads one resource through the proxy layer into an isolated storage stream that the caller
 * supplies, and reports progress, completion and failure as events. The constructor wires five
 * callbacks into a UserAgentProxy. Fetch copies the endpoint and device settings onto that proxy,
 * wraps the stream in a BinaryWriter that it hands to the proxy, and issues the download request.
 * Progress callbacks not flagged as download progress are forwarded as Progress events. The result
 * callback closes the writer and stream once the load ends, then raises Downloaded or
 * DownloadFailed. The properties are read when Fetch runs, so they must be set before it.
 */
using Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.UserAgent;
using System;
using System.IO.IsolatedStorage;
using System.Net;
using System.IO;

namespace Nokia.Browsing.Services.Controls.Elvelix
{
    /// <summary>
    /// Use this class to download a file using proxy server.
    /// </summary>
    public class ProxyWindowDownload
    {
        private const String LogPrefix = "ProxyWindowDownload: ";
        /// <summary>
        /// Copied into every event argument so listeners sharing one handler can tell downloads
        /// apart; the class itself never changes it.
        /// </summary>
        public int DownloadId { get; set; }
        /// <summary>
        /// Read only when Fetch runs, which copies it onto the proxy, so a change after Fetch does
        /// not affect a load already started.
        /// </summary>
        public DnsEndPoint ProxyServerTCP { get; set; }
        public DnsEndPoint ProxyServerSSL { get; set; }
        public string DeviceId { get; set; }
        public string DeviceKey { get; set; }
        public long DeviceUTC { get; set; }
        public long DeviceOffset { get; set; }

        // Events
        public delegate void ProxyWindowDownloadEventHandler(Object sender, ProxyWindowDownloadEventArgs e);
        public event ProxyWindowDownloadEventHandler Downloaded;
        public event ProxyWindowDownloadEventHandler DownloadFailed;
        public event ProxyWindowDownloadEventHandler Progress;

        // Proxy server related
        UserAgentProxy.UserAgentLoadProgressCallbackType
        d_UserAgentLoadProgressCallback;
        UserAgentProxy.UserAgentLoadResultCallbackType
        d_UserAgentLoadResultCallback;
        UserAgentProxy.UserAgentDocumentCallbackType
        d_UserAgentDocumentCallback;
        UserAgentProxy.UserAgentImageCallbackType
        d_UserAgentImageCallback;
        UserAgentProxy.UserAgentImageAsColorCallbackType
        d_UserAgentImageAsColorCallback;

        /// <summary>
        /// Built once in the constructor and reused by every Fetch, so one instance drives one load
        /// at a time: a second Fetch replaces the filename, stream and writer that the result
        /// callback later closes.
        /// </summary>
        private UserAgentProxy m_userAgentProxy;
        private string m_filename;
        private IsolatedStorageFileStream m_isfs;
        private BinaryWriter m_binaryWriter;

        public ProxyWindowDownload(ConnectionManager.ConnectionManager conn)
        {
            // Holding the delegates in fields keeps them reachable for as long as this object
            // lives, so the proxy can keep calling back.
            d_UserAgentLoadProgressCallback =
            new UserAgentProxy.UserAgentLoadProgressCallbackType(
                UserAgentLoadProgressCallback);
            d_UserAgentLoadResultCallback =
                new UserAgentProxy.UserAgentLoadResultCallbackType(
                UserAgentLoadResultCallback);
            d_UserAgentDocumentCallback =
                new UserAgentProxy.UserAgentDocumentCallbackType(
                UserAgentDocumentCallback);
            d_UserAgentImageCallback =
                new UserAgentProxy.UserAgentImageCallbackType(
                UserAgentImageCallback);
            d_UserAgentImageAsColorCallback =
                new UserAgentProxy.UserAgentImageAsColorCallbackType(
                UserAgentImageAsColorCallback);

            m_userAgentProxy = new UserAgentProxy(
                d_UserAgentLoadProgressCallback,
                d_UserAgentLoadResultCallback,
                d_UserAgentDocumentCallback,
                d_UserAgentImageCallback,
                d_UserAgentImageAsColorCallback,
                conn,
                Int32.MaxValue); // we need a unique download id
        }

        /// <summary>
        /// Start the download
        /// </summary>
        /// <param name="filename">name of the file in isolated storage</param>
        /// <param name="contentLocation">http location</param>
        /// <param name="isfs">isolated storage stream</param>
        public void Fetch(string filename, int pageId, string contentLocation, IsolatedStorageFileStream isfs)
        {
            // The caller owns opening isfs; this class closes it and its writer when the load
            // ends, completed or failed.
            m_filename = filename;
            m_isfs = isfs;
            // This writer is handed to the proxy below as its download target, so within this
            // class the downloaded bytes reach isfs through it.
            m_binaryWriter = new BinaryWriter(m_isfs);
            m_userAgentProxy.ProxyServerTCP = this.ProxyServerTCP;
            m_userAgentProxy.ProxyServerSSL = this.ProxyServerSSL;
            m_userAgentProxy.DeviceId = this.DeviceId;
            m_userAgentProxy.DeviceKey = this.DeviceKey;
            m_userAgentProxy.DeviceOffset = this.DeviceOffset;

            m_userAgentProxy.Protocol = 1;
            m_userAgentProxy.ImageQualityLevel = 8;
            m_userAgentProxy.UsingWebClient = true;
            m_userAgentProxy.DownloadBinaryWriter = m_binaryWriter;

            // Event 4 starts the load of contentLocation; the result callback waits for the
            // download's end, code 19 (completed) or 5 (failed).
            m_userAgentProxy.Event(UserAgentProxy.REQ_DOWNLOAD, contentLocation, pageId, -1, null);
        }

        private void UserAgentLoadProgressCallback(double progress, int tab, bool isDownload)
        {
            // Progress reported for the download itself is dropped, so only calls with isDownload
            // false become Progress events; Size and ContentType are read from the proxy at that
            // moment.
            if (isDownload) { return; }

            if (Progress != null)
            {
                ProxyWindowDownloadEventArgs e = new ProxyWindowDownloadEventArgs();
                e.DownloadId = DownloadId;
                e.Filename = m_filename;
                e.Progress = progress;
                e.Size = m_userAgentProxy.GetContentLength();
                e.ContentType = m_userAgentProxy.GetContentType();
                Progress(this, e);
            }
        }

        private void UserAgentLoadResultCallback(int result, string data, int tab)
        {

            // A download ends with code 19 (PAGELOAD_DOWNLOAD_COMPLETE) or fails with code 5; any
            // other result code leaves the writer and stream open and raises no event.
            if (result != UserAgentProxy.PAGELOAD_DOWNLOAD_COMPLETE && result != UserAgentProxy.PAGELOAD_FAILED)
            {
                return;
            }
            // The writer and then the stream are closed before the event is raised, so a handler
            // can already open the file named by m_filename.
            m_binaryWriter.Close();
            m_isfs.Close();

            // The delegate is copied to a local before the null test, so the choice and the call
            // use the same value; PAGELOAD_FAILED selects DownloadFailed and the completed code
            // selects Downloaded. Unlike Progress, these arguments carry no Size or Progress.
            ProxyWindowDownloadEventHandler done = result == UserAgentProxy.PAGELOAD_FAILED ? DownloadFailed : Downloaded;
            if (done != null)
            {
                ProxyWindowDownloadEventArgs e = new ProxyWindowDownloadEventArgs();
                e.DownloadId = DownloadId;
                e.Filename = m_filename;
                e.ContentType = m_userAgentProxy.GetContentType();
                done(this, e);
            }
        }

        /// <summary>
        /// Left empty: the proxy constructor needs these callbacks, but a download makes no use of
        /// document or image notifications.
        /// </summary>
        private void UserAgentDocumentCallback(int pageType, bool clientSideDv2xhtmlInject, int tab)
        {
        }

        private void UserAgentImageCallback(int index, string contentType, string contentLocation, int tab)
        {
        }

        private void UserAgentImageAsColorCallback(int index, byte a, byte r, byte g, byte b, int tab)
        {
        }
    }
}
