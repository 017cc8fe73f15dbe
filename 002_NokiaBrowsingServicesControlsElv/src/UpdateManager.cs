using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Xml.Linq;
using System.IO;
namespace Nokia.Browsing.Services.Controls.Elvelix
{
    public class UpdateManager
    {
        private const int BufferSize = 8192;
        private const string LogPrefix = "NWT - UpdateManager: ";
        private HttpWebRequest webClientRequest;
        
        public delegate void UpdateEventManagerEventHandler(object sender, UpdateManagerEventArgs e);

         /// <summary>
         /// Event that is raised when a failure has been detected
         /// </summary>
        public event UpdateEventManagerEventHandler Failed;

        /// <summary>
        /// Event that is raised when a success has been received
        /// </summary>
        public event UpdateEventManagerEventHandler Success;

        /// <summary>
        /// Event that is raised when a failure has been detected, udring set test device
        /// </summary>
        public event UpdateEventManagerEventHandler TestDeviceRegisterFailed;

        /// <summary>
        /// Event that is raised when a success has been received, during set test device
        /// </summary>
        public event UpdateEventManagerEventHandler TestDeviceRegisterSuccess;

        /// <summary>
        /// Initializes a new instance of the UpdateManager class.
        /// </summary>
        public UpdateManager()
        {
        }

        /// <summary>
        /// SDevice Id to use
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Server to use when using ssl connections
        /// </summary>
        public DnsEndPoint NwtServerSsl { get; set; }

        /// <summary>
        /// Server to use when using tcp connections
        /// </summary>
        public DnsEndPoint NwtServerTcp { get; set; }

        /// <summary>
        /// Is ssl used or tcp
        /// </summary>
        public bool NwtUseSsl { get; set; }

        /// <summary>
        /// Does the update check
        /// </summary>
        public void CheckForUpdate()
        {
            string pos = "unknown";

            try
            {
                // Any failure getting a position, including a thrown exception, is swallowed so
                // that the update check still runs, with "unknown" sent as the position.
                System.Device.Location.GeoCoordinateWatcher watcher =
                    new System.Device.Location.GeoCoordinateWatcher(System.Device.Location.GeoPositionAccuracy.Default);

                // TryStart blocks the calling thread for up to 30 seconds while it waits for a
                // fix, so this method should not be called on the UI thread.
                if (watcher.TryStart(true, TimeSpan.FromSeconds(30)))
                {
                    var location = watcher.Position;
                    // Three decimals rounds the coordinate to roughly a hundred metres of
                    // latitude, so 60.16952 is sent as "60.170", always with a decimal point.
                    var latitude = location.Location.Latitude.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
                    var longitude = location.Location.Longitude.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
                    pos = latitude + "," + longitude;
                    // Stop runs only when TryStart succeeded. On a failed start or a thrown
                    // exception the watcher is left as it is.
                    watcher.Stop();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // The device id bytes are Base64 encoded and escaped for the query.
                var wpdui = System.Convert.ToBase64String((byte[])Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceUniqueId"));
                string url = string.Empty;

                if (NwtUseSsl == false)
                {
                    url += "http://" + NwtServerTcp.Host;
                    if (NwtServerTcp.Port != 80)
                        url += ":" + NwtServerTcp.Port;
                }
                else
                {
                    url += "https://" + NwtServerSsl.Host;
                    if (NwtServerSsl.Port != 443)
                        url += ":" + NwtServerSsl.Port;
                }

                // The same timestamp goes into the "now" query value and the x-elvelix-now header,
                // so both must come from this one value.
                long now = DateTime.Now.ToFileTimeUtc();
                url += "/api/xml/tag/wp.updateManagerCheckForUpdate/?userId=" + DeviceId + "&now=" + now.ToString() + "&wpdui=" + Uri.EscapeDataString(wpdui) + "&p=" + pos;
                MakeRequest(now, url);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets this device as a test device
        /// </summary>
        /// <param name="value">True if set to test device</param>
        public void SetAsTestDevice(bool value)
        {
            try
            {
                var wpdui = System.Convert.ToBase64String((byte[])Microsoft.Phone.Info.DeviceExtendedProperties.GetValue("DeviceUniqueId"));
                string url = string.Empty;

                if (NwtUseSsl == false)
                {
                    url += "http://" + NwtServerTcp.Host;
                    if (NwtServerTcp.Port != 80)
                        url += ":" + NwtServerTcp.Port;
                }
                else
                {
                    url += "https://" + NwtServerSsl.Host;
                    if (NwtServerSsl.Port != 443)
                        url += ":" + NwtServerSsl.Port;
                }
                
                long now = DateTime.Now.ToFileTimeUtc();
                // The flag is written out literally as "true" or "false" rather than with
                // bool.ToString, which would give "True" or "False".
                string v = "true";
                if (value == false)
                    v = "false";
                url += "/api/xml/tag/wp.updateManagerSetAsTestDevice/?userId=" + DeviceId + "&now=" + now.ToString() + "&wpdui=" + Uri.EscapeDataString(wpdui) + "&v=" + v;
                MakeRequest(now, url);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts the asynchronous GET. The request goes with it as its state, and its response is
        /// read into a state of its own, so a second call may start before the first one finishes.
        /// </summary>
        private void MakeRequest(long now, string url)
        {
            try
            {
                this.webClientRequest = (HttpWebRequest)WebRequest.Create(url);
                // With read buffering turned off, the body is read in chunks through BeginRead
                // instead of being loaded into memory before the callback.
                this.webClientRequest.AllowReadStreamBuffering = false;

                this.webClientRequest.Headers["User-Agent"] = UserAgentString.Instance.Get();
                
                this.webClientRequest.Headers["x-elvelix-now"] = now.ToString();
                this.webClientRequest.BeginGetResponse(this.WebClientResponseCallback, this.webClientRequest);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        private void ProcessResponse(MemoryStream data)
        {
            try
            {
                // Runs only after the byte count has reached Content-Length. Any missing element
                // or attribute throws, and the catch below turns that into a Failed event.
                byte[] buffer = data.ToArray();
                string xml = Encoding.UTF8.GetString(buffer, 0, buffer.Length);

                XDocument doc = XDocument.Parse(xml);
                XElement root = doc.Element("wasp");
                XElement api = root.Element("api");
                string returnApi = api.Attribute("destination").Value;
                XElement response = root.Element("response");
                XElement resultElement = response.Element("result");
                int result = System.Convert.ToInt32(resultElement.Value);

                // Update Manager - Check for update
                if (returnApi == "wp.updateManagerCheckForUpdate")
                {
                    // Both 0 and 101 are treated as success. The outcome itself then depends only
                    // on the updateAvailable element being exactly "true".
                    if (result == 0 || result == 101)
                    {
                        // 0 and 101 are valid, 0 means success and 101 means update is not needed
                        var eventArgs = new UpdateManagerEventArgs();
                        XElement updateAvailable = response.Element("updateAvailable");
                        if (updateAvailable.Value == "true")
                            eventArgs.EventType = UpdateManagerEventArgs.EVENTTYPE_UPDATE_AVAILABLE;
                        else
                            eventArgs.EventType = UpdateManagerEventArgs.EVENTTYPE_UPDATE_NOTAVAILABLE;
                        // Size is the length of the raw response body in bytes, not the size of
                        // any update.
                        eventArgs.Size = buffer.Length;
                        if (this.Success != null)
                        {
                            this.Success(this, eventArgs);
                        }
                        return;
                    }
                    else
                    {
                        UpdateManagerEventArgs e = new UpdateManagerEventArgs();
                        e.EventType = UpdateManagerEventArgs.EVENTTYPE_FAILED_CHECKUPDATE;
                        e.Size = buffer.Length;
                        if (this.Failed != null)
                        {
                            this.Failed(this, e);
                        }
                        return;
                    }
                }
                
                // Update Manager - Set as test device
                if (returnApi == "wp.updateManagerSetAsTestDevice")
                {
                    if (result == 0 || result == 101)
                    {
                        var eventArgs = new UpdateManagerEventArgs();
                        eventArgs.EventType = UpdateManagerEventArgs.EVENTTYPE_TESTDEVICE;
                        eventArgs.Size = buffer.Length;
                        if (this.TestDeviceRegisterSuccess != null)
                        {
                            this.TestDeviceRegisterSuccess(this, eventArgs);
                        }
                    }
                    else
                    {
                        UpdateManagerEventArgs e = new UpdateManagerEventArgs();
                        e.EventType = UpdateManagerEventArgs.EVENTTYPE_FAILED_TESTDEVICE;
                        e.Size = buffer.Length;
                        if (this.TestDeviceRegisterFailed != null)
                        {
                            this.TestDeviceRegisterFailed(this, e);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // These event args keep the defaults, EventType 0 and Size 0. EventType 0 is the
                // same value as EVENTTYPE_UPDATE_AVAILABLE, so handlers cannot tell this failure
                // apart by type alone.
                UpdateManagerEventArgs e = new UpdateManagerEventArgs();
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
                HttpWebResponse webResponse = (HttpWebResponse)((HttpWebRequest)asynchronousResult.AsyncState).EndGetResponse(asynchronousResult);
                
                HttpStatusCode httpStatusCode = webResponse.StatusCode;

                if (httpStatusCode == HttpStatusCode.OK)
                {
                    string strContentLength = webResponse.Headers["Content-Length"];
                    // Without a Content-Length header the data ends with the stream. A status
                    // other than OK is dropped silently.
                    RequestState state = new RequestState();
                    state.contentLength = strContentLength != null ? Convert.ToInt32(strContentLength) : int.MaxValue;

                    state.responseStream = webResponse.GetResponseStream();
                    state.responseStream.BeginRead(state.buffer, 0, BufferSize, this.WebClientResponseDataCallback, state);

                }                
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    HttpStatusCode httpStatusCode = ((HttpWebResponse)e.Response).StatusCode;
                }
                UpdateManagerEventArgs ee = new UpdateManagerEventArgs();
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
                RequestState state = (RequestState)asynchronousResult.AsyncState;
                int read = state.responseStream.EndRead(asynchronousResult);
                state.data.Write(state.buffer, 0, read);
                if (read == 0 && state.contentLength == int.MaxValue) // The stream has ended, and with it the data
                    state.contentLength = (int)state.data.Length;
                // Completion is judged by the byte count against Content-Length. If the stream
                // ends early, EndRead returns 0 and the response fails.
                if (state.data.Length >= state.contentLength)
                {
                    ProcessResponse(state.data);
                }
                else if (read == 0)
                {
                    throw new EndOfStreamException();
                }
                else
                {
                    state.responseStream.BeginRead(state.buffer, 0, BufferSize, this.WebClientResponseDataCallback, state);
                }
            }
            catch (Exception ex)
            {
                UpdateManagerEventArgs e = new UpdateManagerEventArgs();
                if (this.Failed != null)
                {
                    this.Failed(this, e);
                }
            }
        }

        /// <summary>
        /// One request's response as it is read.
        /// </summary>
        private class RequestState
        {
            public Stream responseStream;
            public readonly MemoryStream data = new MemoryStream();
            public readonly byte[] buffer = new byte[BufferSize];
            public int contentLength;
        }
    }

    /// <summary>
    /// Event arguments for update manager
    /// </summary>
    public class UpdateManagerEventArgs : EventArgs
    {
        /// <summary>
        /// Event type failed check update
        /// </summary>
        public const int EVENTTYPE_FAILED_CHECKUPDATE = 100;

        /// <summary>
        /// Event type failed test device
        /// </summary>
        public const int EVENTTYPE_FAILED_TESTDEVICE = 101;

        /// <summary>
        /// Event type as device is success
        /// </summary>
        public const int EVENTTYPE_TESTDEVICE = 2;

        /// <summary>
        /// Event type update is available
        /// </summary>
        public const int EVENTTYPE_UPDATE_AVAILABLE = 0;

        /// <summary>
        /// Event type update is not available
        /// </summary>
        public const int EVENTTYPE_UPDATE_NOTAVAILABLE = 1;



        /// <summary>
        /// Gets or sets the event type
        /// </summary>
        public int EventType { get; set; }

        /// <summary>
        /// Gets or sets the current size
        /// </summary>
        public int Size { get; set; }
    }
}
