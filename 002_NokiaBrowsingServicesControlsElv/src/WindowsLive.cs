using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using System.Threading;
using System.Net.NetworkInformation;

namespace Nokia.Browsing.Services.Controls.Elvelix
{
    /// <summary>
    /// Connects and uses windows live (sdk) for file upload
    /// </summary>
    public class WindowsLive
    {
        private const int BufferSize = 8192;
        private const string LogPrefix = "NWT - WindowsLive: ";
        private readonly MemoryStream data;
        private readonly byte[] responseBuffer;
        private long contentLength;
        private HttpWebRequest webClientRequest;
        /// <summary>
        /// This is stored per call and copied into every event, so listeners can match an event to
        /// the window that asked for the upload.
        /// </summary>
        private int windowId;
        private ConnectionManager.ConnectionManager connectionManager;
        /// <summary>
        /// The value -1 means no progress has been reported yet. It is set only from a response
        /// with result 101 and is kept across later failures.
        /// </summary>
        private long dataTransfered = -1;
        
        /// <summary>
        /// Delegate that specifies what method should be invoked when a event has occurred.
        /// </summary>
        /// <param name="sender">Sender of the event</param>
        /// <param name="e">Event info</param>
        public delegate void WindowsLiveEventHandler(object sender, WindowsLiveEventArgs e);

        /// <summary>
        /// Event that is raised when a failure has been detected
        /// </summary>
        public event WindowsLiveEventHandler Failed;

        /// <summary>
        /// Event that is raised when a success has been received
        /// </summary>
        public event WindowsLiveEventHandler Success;

        /// <summary>
        /// Initializes a new instance of the WindowsLive class.
        /// </summary>
        /// <param name="cm">Connection manager that is used</param>
        public WindowsLive(ConnectionManager.ConnectionManager cm)
        {
            this.connectionManager = cm;
            this.data = new MemoryStream();
            this.responseBuffer = new byte[BufferSize];
        }

        /// <summary>
        /// Gets or sets the device id.
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Gets or sets nwt server address for ssl usage
        /// </summary>
        public DnsEndPoint NwtServerSsl { get; set; }

        /// <summary>
        /// Gets or sets nwt server address for tcp usage
        /// </summary>
        public DnsEndPoint NwtServerTcp { get; set; }
		

        /// <summary>
        /// Sends a request to server for upload a file to SkyDrive
        /// </summary>
        /// <param name="windowId">Window ID</param>
        /// <param name="proxy">Proxy Endpoint</param>
        /// <param name="authenticationCode">Authentication code for user</param>
        /// <param name="deviceId">SkyDrive deviceId</param>
        /// <param name="pageId">Page id</param>
        /// <param name="contentLocation">Content location</param>
		/// <param name="filename">Filename that will be set to the uploaded file</param>
        public void ProxyDownloadToSkyDrive(int windowId, DnsEndPoint proxy, 
		string authenticationCode, string deviceId, int pageId, string contentLocation, string filename)
        {
            try
            {
                this.windowId = windowId;
                this.data.SetLength(0); // drops an earlier upload's response
                string url;
                // Unlike UpdateManager, there is no flag here. Https is used whenever an SSL
                // endpoint is set, and the TCP endpoint is used only when it is null.
                if (NwtServerSsl != null)
                {
                    url = "https://" + NwtServerSsl.Host;
                    if (NwtServerSsl.Port != 443)
                        url += ":" + NwtServerSsl.Port.ToString();
                }
                else
                {
                    url = "http://" + NwtServerTcp.Host;
                    if (NwtServerTcp.Port != 80)
                        url += ":" + NwtServerTcp.Port.ToString();
                }
                long now = DateTime.Now.ToFileTimeUtc();
                url += "/api/xml/tag/wp.doProxyDownloadToSkyDrive/?userId=" + DeviceId;
                url += "&now=" + now.ToString();
                url += "&ph=" + proxy.Host;                    
                url += "&pp=" + proxy.Port.ToString();
                url += "&did=" + deviceId;
                url += "&pid=" + pageId;
                // The content location, the auth code and the filename are escaped; the other values
                // are added to the URL as they are.
                url += "&cl=" + HttpUtility.UrlEncode(contentLocation);
                url += "&ac=" + Uri.EscapeDataString(authenticationCode);
                url += "&fn=" + Uri.EscapeDataString(filename);
                url += "&lang=" + System.Globalization.CultureInfo.CurrentCulture.Name;

                this.webClientRequest = (HttpWebRequest)WebRequest.Create(url);
                this.webClientRequest.AllowReadStreamBuffering = false;
                ConnectionManager.WebRequestData wrd = new ConnectionManager.WebRequestData
                {
                    webRequest = webClientRequest,
                    callback = this.WebClientResponseCallback,
                    location = "Skydrive",
                    priority = 7
                };
                // The request is queued rather than started here, and the connection manager
                // decides when it runs according to its priority.
                connectionManager.AddToQueue(wrd);
            }
            catch (Exception ex)
            {
                WindowsLiveEventArgs e = new WindowsLiveEventArgs();
                e.WindowId = this.windowId;
                if (this.Failed != null)
                {
                    this.Failed(this, e);
                }
            }
        }

        private void ProcessResponse()
        {
            try
            {
                // The data stream is created once in the constructor and emptied for each upload.
                byte[] buffer = this.data.ToArray();
                string xml = Encoding.UTF8.GetString(buffer, 0, buffer.Length);

                XDocument doc = XDocument.Parse(xml);
                XElement root = doc.Element("wasp");
                XElement response = root.Element("response");
                XElement resultElement = response.Element("result");

                // Only result "101" counts as success here, unlike UpdateManager, which also
                // accepts 0.
                if (resultElement.Value == "101")
                {
                    XElement dataTransferedElem = response.Element("dataTransfered");
                    dataTransfered = System.Convert.ToInt64(dataTransferedElem.Value);
                    // Events are raised on the UI dispatcher, and this worker thread blocks until
                    // the handler has finished. If this code ever runs on the UI thread itself,
                    // WaitOne deadlocks.
                    ManualResetEvent waitEvent = new ManualResetEvent(false);
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        WindowsLiveEventArgs e = new WindowsLiveEventArgs();
                        e.ContentLength = contentLength;
                        e.DataTransfered = dataTransfered;
                        e.WindowId = windowId;
                        if (this.Success != null)
                        {
                            this.Success(this, e);
                        }
                        waitEvent.Set();

                    });
                    waitEvent.WaitOne();
                }
                else
                {
                    ManualResetEvent waitEvent = new ManualResetEvent(false);
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        WindowsLiveEventArgs e = new WindowsLiveEventArgs();
                        e.WindowId = windowId;
                        e.ContentLength = contentLength;
                        e.DataTransfered = dataTransfered;
                        if (this.Failed != null)
                        {
                            this.Failed(this, e);
                        }
                        waitEvent.Set();
                    });
                    waitEvent.WaitOne();
                }
            }
            catch (Exception ex)
            {
                WindowsLiveEventArgs e = new WindowsLiveEventArgs();
                e.WindowId = this.windowId;
                if (this.Failed != null)
                {
                    this.Failed(this, e);
                }
            }
        }

        private void WebClientResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebResponse webResponse = (HttpWebResponse)this.webClientRequest.EndGetResponse(asynchronousResult);
                // The entry is removed from the manager here, or in the catch below if EndGetResponse throws.
                connectionManager.Remove(asynchronousResult);
                HttpStatusCode httpStatusCode = webResponse.StatusCode;
                if (httpStatusCode == HttpStatusCode.OK)
                {
                    string strContentLength = webResponse.Headers["Content-Length"];
                    // Without a Content-Length the data ends with the stream
                    contentLength = strContentLength != null ? System.Convert.ToInt64(strContentLength) : long.MaxValue;
                    Stream responseStream = webResponse.GetResponseStream();
                    responseStream.BeginRead(this.responseBuffer, 0, BufferSize, this.WebClientResponseDataCallback, responseStream);
                }
            }
            catch (Exception e)
            {
                connectionManager.Remove(asynchronousResult);
                WindowsLiveEventArgs ee = new WindowsLiveEventArgs();
                ee.WindowId = this.windowId;
                if (this.Failed != null)
                {
                    this.Failed(this, ee);

                }
            }
        }

        private void WebClientResponseDataCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                Stream responseStream = (Stream)asynchronousResult.AsyncState;
                int read = responseStream.EndRead(asynchronousResult);
                data.Write(this.responseBuffer, 0, read);
                if (read == 0 && this.contentLength == long.MaxValue) // The stream has ended, and with it the data
                    this.contentLength = data.Length;
                // Completion is judged by Content-Length. A body that ends before it fails.
                if (data.Length >= this.contentLength)
                {
                        ProcessResponse();
                }
                else if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                else
                {
                    responseStream.BeginRead(this.responseBuffer, 0, BufferSize, this.WebClientResponseDataCallback, responseStream);
                }
            }
            catch (Exception ex)
            {
                WindowsLiveEventArgs e = new WindowsLiveEventArgs();
                e.WindowId = this.windowId;
                if (this.Failed != null)
                {
                    this.Failed(this, e);
                }
            }
        }
    }



    /// <summary>
    /// Event arguments for windows live events
    /// </summary>
    public class WindowsLiveEventArgs : EventArgs
    {

        
        /// <summary>
        /// Gets or sets the content length - aka the size of the file
        /// </summary>
        public long ContentLength
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the number of bytes received
        /// </summary>
        public long DataTransfered
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the window id
        /// </summary>
        public int WindowId
        {
            get;
            set;
        }

    }

    /// <summary>
    /// Represents a RSS feed which consists of the items from those feeds
    /// </summary>
    public struct RssFeed
    {
        public string url;
        public string title;
        public long contentLength;
        public RssFeedItem[] items;
        public string rssUrl;
        public string timestamp;
        public int version;
    }

    /// <summary>
    /// Represents a item in a RSS feed
    /// </summary>
    public struct RssFeedItem
    {
        public string title;
        public string summary;
        public string link;
        public string image;
        public string imageSrc;
    }
}
