/*
 * Obtains device credentials from the authentication server with one POST and passes each returned
 * value to listeners through events. RequestSecureToken splits the fixed auth URL into scheme,
 * host and path. It builds the target URI from the TCP or SSL endpoint that the scheme selects,
 * prepares the headers and a binary body, and queues the request on the connection manager. The
 * queue calls WebClientRequestStreamCallback, which writes the body and starts the response.
 * WebClientResponseCallback then raises the id, key and clock events in that order, or
 * NotifyFailure. An exception at any stage raises NotifyFailure, and the first two stages also
 * stop queued token requests.
 */
using System;
using System.IO;
using System.Net;
using Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.UserAgent;

namespace Nokia.Browsing.Services.Controls.Elvelix
{
    public class SecureTokenManager
    {
        private const String LogPrefix = " SecureTokenManager: ";

        public const String PROXYAUTH_URL = "https://htdocs/device_ID";
        public const String PROXYAUTH_DEVICEID = "YOUR_HANDSHAKE_DEVICE_ID";

        /// <summary>
        /// Kept so the response callback can end the request; a new RequestSecureToken call
        /// overwrites it, so it pairs with this instance's latest request.
        /// </summary>
        private HttpWebRequest webClientRequest;
        /// <summary>
        /// Built before queueing and written in the stream callback, so it must already be set when
        /// the connection manager starts the request.
        /// </summary>
        public byte[] mPostData;
        public DnsEndPoint ACAServerSsl { get; set; }
        public DnsEndPoint ACAServerTcp { get; set; }

        public delegate void SecureTokenManagerEventHandler(Object sender, String data);

        public event SecureTokenManagerEventHandler UpdateDeviceId;
        public event SecureTokenManagerEventHandler UpdateDeviceKey;
        public event SecureTokenManagerEventHandler UpdateDeviceUTC;
        public event SecureTokenManagerEventHandler NotifyFailure;

        private ConnectionManager.ConnectionManager connectionManager;

        public void RequestSecureToken(ConnectionManager.ConnectionManager cm)
        {
            // The first connection manager given is kept; later calls that pass another one still
            // use the first.
            if (connectionManager == null)
            {
                connectionManager = cm;
            }

            try
            {
                bool secure = false;
                String host = "";
                String pathAfterHost = "/";

                if (PROXYAUTH_URL.StartsWith("http://"))
                {
                    String path = PROXYAUTH_URL.Substring(7);
                    String[] paths = path.Split('/');
                    host = paths[0];
                    if (paths.Length > 1)
                    {
                        pathAfterHost = path.Substring(host.Length);
                    }
                }
                else if (PROXYAUTH_URL.StartsWith("https://"))
                {
                    secure = true;

                    String path = PROXYAUTH_URL.Substring(8);
                    String[] paths = path.Split('/');
                    host = paths[0];
                    if (paths.Length > 1)
                    {
                        pathAfterHost = path.Substring(host.Length);
                    }
                }
                else
                {
                    String[] paths = PROXYAUTH_URL.Split('/');
                    host = paths[0];
                    if (paths.Length > 1)
                    {
                        pathAfterHost = PROXYAUTH_URL.Substring(host.Length);
                    }
                }

                String uriString = "";

                // The URL's host is not where the connection goes: plain http or no scheme uses
                // the TCP endpoint, and https uses the SSL endpoint.
                if (secure == false)
                {
                    uriString = "http://" + ACAServerTcp.Host;
                    if (!ACAServerTcp.Port.Equals("80"))
                    {
                        uriString = uriString + ":" + ACAServerTcp.Port;
                    }
                }
                else
                {
                    uriString = "https://" + ACAServerSsl.Host;
                    if (!ACAServerSsl.Port.Equals("443"))
                    {
                        uriString = uriString + ":" + ACAServerSsl.Port;
                    }
                }

                uriString = uriString + pathAfterHost;

                webClientRequest = (HttpWebRequest)WebRequest.Create(uriString);
                // With buffering off, the response stream can be read as it arrives instead of
                // after the whole body is held in memory.
                webClientRequest.AllowReadStreamBuffering = false;
                webClientRequest.Method = "POST";
                webClientRequest.UserAgent = UserAgentString.Instance.Get();
                webClientRequest.ContentType = "application/octet-stream";

                // The host parsed from the auth URL travels in this header, because the request
                // itself is sent to the endpoint and not to that host.
                webClientRequest.Headers["x-nokiabrowser-host"] = host;
                webClientRequest.Headers["x-nb-content"] = "xhtml";
                webClientRequest.Headers["x-device-id"] = PROXYAUTH_DEVICEID;

                // BinaryRequestBody is same as x-nb-content=xhtml and requests one item.
                mPostData = ProxyRequestBinaryBody.Generate(1, host,
                "", 0, 0, null, 4);


                // The queue starts the request and calls WebClientRequestStreamCallback with this
                // WebRequestData as the async state; the same request type value is what the
                // failure paths pass to Stop.
                connectionManager.AddToQueue(
                                new ConnectionManager.WebRequestData
                                {
                                    webRequest = webClientRequest,
                                    callback = new AsyncCallback(WebClientRequestStreamCallback),
                                    location = "SecureToken",
                                    tabNumber = (int)ConnectionManager.ConnectionManager.RequestType.TokenRequest,
                                    priority = (int)ConnectionManager.ConnectionManager.Priority.Medium
                                });

            }
            catch (Exception)
            {
                // An exception before queueing lands here, such as an unset endpoint when its Host
                // is read.
                connectionManager.Stop((int)ConnectionManager.ConnectionManager.RequestType.TokenRequest);
                NotifyFailure(this, "");
            }
        }

        private void WebClientRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            HttpWebRequest request = (HttpWebRequest)((ConnectionManager.WebRequestData)asynchronousResult.AsyncState);

            try
            {
                using (Stream postStream = request.EndGetRequestStream(asynchronousResult))
                {
                    // The request stream must be written and closed before BeginGetResponse sends
                    // the request; the same async state is passed on.
                    postStream.Write(mPostData, 0, mPostData.Length);
                    postStream.Close();
                }

                request.BeginGetResponse(new AsyncCallback(WebClientResponseCallback), asynchronousResult.AsyncState);
            }
            catch (Exception)
            {
                connectionManager.Stop((int)ConnectionManager.ConnectionManager.RequestType.TokenRequest);
                NotifyFailure(this, "");
            }
        }

        private void WebClientResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                // HttpWebRequest reports error statuses by throwing a WebException from
                // EndGetResponse, which ends in the catch below.
                HttpWebResponse result = (HttpWebResponse)webClientRequest.EndGetResponse(asynchronousResult);
                // The finished request is removed from the connection manager before any event is
                // raised.
                connectionManager.Remove(asynchronousResult);
                switch (result.StatusCode)
                {
                    case HttpStatusCode.OK:
                        String newDeviceUTC = result.Headers["X-Nokia-Proxy-UTC"];
                        String newDeviceId = result.Headers["Garbevia-Device-Id"];
                        String newDeviceKey = result.Headers["X-Nokia-Proxy-Token"];

                        // On every OK response the id and key events are raised, with an empty
                        // string when a header is missing, and both come before the clock event;
                        // the updater's countdown relies on this order.
                        if (newDeviceId != null)
                        {
                            UpdateDeviceId(this, newDeviceId);
                        }
                        else
                        {
                            UpdateDeviceId(this, "");
                        }

                        if (newDeviceKey != null)
                        {
                            UpdateDeviceKey(this, newDeviceKey);
                        }
                        else
                        {
                            UpdateDeviceKey(this, "");
                        }


                        // The clock value is raised only when present; without it the request is
                        // reported as failed, so the updater's count still ends at zero.
                        if (newDeviceUTC != null)
                        {
                            UpdateDeviceUTC(this, newDeviceUTC);
                        }
                        else
                        {
                            NotifyFailure(this, "");
                        }
                        break;
                    // Another 2xx status is reported as a failure, so waiting callers are told.
                    default:
                        NotifyFailure(this, "");
                        break;
                }
            }
            catch (Exception)
            {
                // Exceptions thrown by the event handlers also land here and are reported as a
                // failure.
                NotifyFailure(this, "");
            }

        }
    }
}
