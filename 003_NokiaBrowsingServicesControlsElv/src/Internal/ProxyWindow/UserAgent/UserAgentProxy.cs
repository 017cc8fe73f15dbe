/*
 * Drives one browser tab's page loads through a remote rendering proxy. Load and Event build a
 * binary request body and headers, then queue an HttpWebRequest on the shared connection manager;
 * a chain of async callbacks then writes the body, reads the response headers and streams the body
 * through one reusable buffer. The headers decide what happens next: handshake and proxy-auth
 * replies may load the stored previous page again, 401 and status 621 raise dialogs, JS dialog
 * bodies are collected whole, downloads go to a caller-supplied writer, and page bodies are parsed
 * as a run of header-plus-data chunks. The first chunk is the main document; later chunks are
 * images or solid colours, each reported through the callbacks given to the constructor. A request
 * id stamped by each Navigate and cleared by Stop lets callbacks from a replaced or stopped
 * request drop out. Dialog flags set by one response are read and cleared by the next Navigate, so
 * the user's answer travels as the following request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using ConnectionManager;
using Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.Tools;

namespace Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.UserAgent
{
    /// <summary>
    /// UserAgentProxy encapsulates the communication with the proxy server
    /// and makes concurrent requests possible through the connection manager.
    /// </summary>
    internal class UserAgentProxy
    {
        // Callback interfaces, which make it possible to send events back to the browser
        internal delegate void UserAgentLoadProgressCallbackType(double progress, int tab, bool isDownload);
        /// <summary>
        /// Receives a PAGELOAD_ code, an optional string and the tab number. Depending on the code,
        /// the string holds a URL, a failure code, dialog text or a header value.
        /// </summary>
        internal delegate void UserAgentLoadResultCallbackType(int result, string data, int tab);
        /// <summary>
        /// Invoked with PAGETYPE_DV2XHTML and true once the main document is in the stream returned
        /// by GetDocument; that stream is emptied right after the call returns.
        /// </summary>
        internal delegate void UserAgentDocumentCallbackType(int pageType, bool clientSideDv2xhtmlInject, int tab);
        /// <summary>
        /// Invoked for each png or jpg image chunk with its index, content type and location; the
        /// image bytes stay readable through GetImageChunk until the next chunk's headers end.
        /// </summary>
        internal delegate void UserAgentImageCallbackType(int index, string contentType, string contentLocation, int tab);
        /// <summary>
        /// Invoked for a zero-length chunk that carries a colour header, with alpha 255 and the
        /// parsed red, green and blue.
        /// </summary>
        internal delegate void UserAgentImageAsColorCallbackType(int index, byte a, byte r, byte g, byte b, int tab);
        internal delegate void UserAgentLoadDirectCallbackType(string uri, int tab);

        // Convert Tools
        public const int REQ_URL = 1;
        /// <summary>
        /// Request kinds are stored in m_reqType and passed to ProxyRequestBinaryBody.Generate.
        /// Navigate turns a pending dialog answer into REQ_BASIC_AUTH, REQ_JS_CONFIRM,
        /// REQ_JS_PROMPT or REQ_JS_ALERT, whatever kind Load or Event set.
        /// </summary>
        public const int REQ_CLICK = 2;
        public const int REQ_SSLREDIRECT = 3;
        public const int REQ_DOWNLOAD = 4;
        public const int REQ_BASIC_AUTH = 5;
        public const int REQ_JS_ALERT = 6;
        public const int REQ_JS_CONFIRM = 7;
        public const int REQ_JS_PROMPT = 8;
        /// <summary>
        /// Result codes sent as the first argument of the load-result callback. START and START_SSL
        /// come from Navigate; the rest come from header, data and chunk handling.
        /// </summary>
        public const int PAGELOAD_START = 0;
        public const int PAGELOAD_START_SSL = 1;
        public const int PAGELOAD_OK = 2;
        public const int PAGELOAD_OK_SSL = 3;
        public const int PAGELOAD_DONE = 4;
        public const int PAGELOAD_FAILED = 5;
        public const int PAGELOAD_JSALERT = 6;
        public const int PAGELOAD_SSLREDIRECT = 7;
        /// <summary>
        /// Codes 8 to 11 carry the new device id, key, UTC string and offset taken from response
        /// headers.
        /// </summary>
        public const int PAGELOAD_NEWDEVICEID = 8;
        public const int PAGELOAD_NEWDEVICEKEY = 9;
        public const int PAGELOAD_NEWDEVICEUTC = 10;
        public const int PAGELOAD_NEWDEVICEOFFSET = 11;
        public const int PAGELOAD_DOWNLOAD = 12;
        public const int PAGELOAD_PROXY_AUTH_DENIED = 13;
        public const int PAGELOAD_PROXY_AUTH_UPDATE = 14;
        public const int PAGELOAD_JSPROMPT = 15;
        public const int PAGELOAD_JSCONFIRM = 16;
        public const int PAGELOAD_BASIC_AUTH_REQUIRED = 17;
        public const int PAGELOAD_PROXY_SECURE_HANDSHAKE_FAILED = 18;
        public const int PAGELOAD_DOWNLOAD_COMPLETE = 19;
        public const int PAGELOAD_JSCONFIRM_BAD_CERTIFICATE = 20;
        /// <summary>
        /// The only page type passed to the document callback.
        /// </summary>
        public const int PAGETYPE_DV2XHTML = 3;

        /// <summary>
        /// Byte counts for the current load, recreated by each Navigate. They hold the response
        /// header text, the chunk header bytes, the main document's received size and the sum of
        /// image chunk sizes.
        /// </summary>
        public class Payload
        {
            public long DataHttpResponseHeaders;
            public long DataChunkHeaders;
            public long DataMainDocument;
            public long DataImages;
            public long UncompressedSize;

            public Payload()
            {
            }
        }

        /// <summary>
        /// Proxy endpoint for plain requests; Navigate leaves port 80 out of the URL it builds.
        /// </summary>
        public DnsEndPoint ProxyServerTCP { get; set; }

        /// <summary>
        /// Used when the target is https or the request is an SSL redirect; port 443 is left out of
        /// the URL.
        /// </summary>
        public DnsEndPoint ProxyServerSSL { get; set; }

        /// <summary>
        /// An empty value skips the token and the device-id header. Navigate reads its Length, so
        /// it must not be null when a request is built.
        /// </summary>
        public string DeviceId { get; set; }

        /// <summary>
        /// Passed with DeviceId to ProxyToken.Generate for every request except the device-ID
        /// handshake.
        /// </summary>
        public string DeviceKey { get; set; }

        public long DeviceUTC { get; set; }

        /// <summary>
        /// Milliseconds added to the local clock before the proxy token is generated.
        /// </summary>
        public long DeviceOffset { get; set; }
        
        /// <summary>
        /// Passed into the binary request body.
        /// </summary>
        public byte ImageQualityLevel { private get; set; }

        public bool UsingWebClient { private get; set; }

        /// <summary>
        /// Selects the header set in Navigate: 1 sends POST with an octet-stream body, and 2 sends
        /// GET. Any other value sets no method and no custom headers.
        /// </summary>
        public int Protocol { private get; set; }

        /// <summary>
        /// Receives the raw bytes of a REQ_DOWNLOAD response, so it must be set before such a
        /// request starts.
        /// </summary>
        public BinaryWriter DownloadBinaryWriter { private get; set; }

        /// <summary>
        /// User input bytes for the request body and, for non-URL requests, for the token. Load
        /// keeps the previous value while a basic-auth or JS answer is pending.
        /// </summary>
        public byte[] PostData { private get; set; }

        public long TimeStamp { get; set; }

        /// <summary>
        /// Byte length of the main document chunk as received, before any gunzip.
        /// </summary>
        public long PayloadSize { get; set; }

        /// <summary>
        /// Sent as a header only when Protocol is 1.
        /// </summary>
        public string ContentDeliveryType { get; set; }

        /// <summary>
        /// Last non-handshake address requested. A successful handshake or proxy-auth offset reply
        /// loads it again, and any normal reply clears it.
        /// </summary>
        public Uri prevURI { get; set; }

        public string GenericErrorMessage { get; set; }

        public string m_reqAddress = "";
        /// <summary>
        /// Set only by Event and passed into the request body.
        /// </summary>
        public string m_reqReferer = "";

        // Callback methods
        private readonly UserAgentLoadProgressCallbackType c_UserAgentLoadProgressCallback = null;
        private readonly UserAgentLoadResultCallbackType c_UserAgentLoadResultCallback = null;
        private readonly UserAgentDocumentCallbackType c_UserAgentDocumentCallback = null;
        private readonly UserAgentImageCallbackType c_UserAgentImageCallback = null;

        /// <summary>
        /// Callback method to make it possible to convert image data to colored image (this speed up UI)
        /// </summary>
        private readonly UserAgentImageAsColorCallbackType c_UserAgentImageAsColorCallback = null;

        /// <summary>
        /// Set by Stop to end the chunk-parsing loop in CommonProcessResponseData; cleared by
        /// Navigate.
        /// </summary>
        private bool m_abort;
        /// <summary>
        /// Dialog flags are set by a response and read by the next Navigate to pick the answer's
        /// request type, which then clears them. m_isJSResponse also makes the response body be
        /// collected whole before it is used.
        /// </summary>
        public bool m_isAlertResponse;
        public bool m_isBasicAuthResponse;
        public bool m_isConfirmResponse;
        /// <summary>
        /// True only for REQ_DOWNLOAD requests. It routes body bytes to DownloadBinaryWriter and is
        /// passed with every progress call.
        /// </summary>
        public bool m_isDownload;
        public bool m_isJSResponse;
        /// <summary>
        /// Set when the response content type is application/octet-stream, which turns on chunk
        /// parsing.
        /// </summary>
        public bool m_isPageResponse;
        public bool m_isPromptResponse;
        /// <summary>
        /// Set for a 407 reply or for the handshake request; it makes CommonProcessResponseHeaders
        /// look for the offset and reason headers.
        /// </summary>
        public bool m_isProxyAuthResponse;
        public bool m_isConfirmBadCertificateResponse;
        /// <summary>
        /// True while incoming bytes belong to a chunk's header lines, false while they belong to
        /// chunk data.
        /// </summary>
        public bool m_readingChunkHeaders;
        /// <summary>
        /// While true, the data callback keeps issuing reads. Stop and the terminal chunk branches
        /// clear it.
        /// </summary>
        public bool m_socketReadResponse;
        /// <summary>
        /// Set by Stop and cleared by Navigate; while it is set, CommonProcessRequestFailed reports
        /// nothing.
        /// </summary>
        public bool m_userStopped;

        // Connection manager informs which requests needs to be stopped for any specific tab
        private ConnectionManager.ConnectionManager connectionManager;

        /// <summary>
        /// Data to be posted towards proxy
        /// </summary>
        public byte[] m_postData;

        /// <summary>
        /// Response buffers
        /// </summary>
        public byte[] m_responseBuffer;

        /// <summary>
        /// Chunks fully received in this response. The first is the main document, and each later
        /// one counts as an image.
        /// </summary>
        public int m_chunkCount;
        /// <summary>
        /// m_gotImages over m_totalImages gives the image half of the progress bar.
        /// </summary>
        public int m_gotImages;
        /// <summary>
        /// Page id and pointer sent in the request body. For a dialog answer, m_reqPageId is
        /// replaced by the page id of the last response.
        /// </summary>
        public int m_reqPageId;
        public int m_reqPointer;
        public int m_reqType;
        public int m_totalImages;
        /// <summary>
        /// Bytes still missing from the chunk being read.
        /// </summary>
        public int m_wantChunkData;
        /// <summary>
        /// Counts handshake retries, so a refused handshake or proxy auth is retried once and then
        /// reported as failed. Either outcome resets it to zero, and so does any normal reply.
        /// </summary>
        public int m_reRequestCount;
        /// <summary>
        /// Bytes written to DownloadBinaryWriter so far, compared with Content-Length.
        /// </summary>
        public long m_downloaded;

        /// <summary>
        /// Last request built by Navigate; WebClientClose asks the manager to stop it.
        /// </summary>
        HttpWebRequest m_webClientRequest;

        /// <summary>
        /// Total chunk data stream, this is for one chunk at a time
        /// </summary>
        MemoryStream m_chunkDataStream;

        /// <summary>
        /// Uncompressed document stream
        /// </summary>
        MemoryStream m_uncompressedStream;

        /// <summary>
        /// Headers of the last response, error replies included; GetContentDispositionFilename
        /// reads from it.
        /// </summary>
        WebHeaderCollection m_responseHeaders;

        /// <summary>
        /// Garbevia specific response headers
        /// </summary>
        int m_responseHttpHeaderContentLength;

        int m_responseHttpHeaderGarbeviaContentLength;
        /// <summary>
        /// Page id of the last response; Navigate copies it into the request when answering a
        /// dialog.
        /// </summary>
        int m_responseHttpHeaderGarbeviaPageId;
        /// <summary>
        /// -1 until an X-NOV-Docsize header arrives, either in the response headers or in a chunk.
        /// </summary>
        long m_responseHttpHeaderUncompressedSize;
        string m_responseHttpHeaderContentType = "";
        string m_responseHttpHeaderContentLocation = "";
        string m_responseHttpHeaderGarbeviaEventType = "";
        string m_responseHttpHeaderGarbeviaURI = "";
        string m_responseHttpHeaderTransferEncoding;

        /// <summary>
        /// We handle all the chunks in our local structure as well as the proxy's chunk
        /// </summary>
        int m_chunkContentLength;

        /// <summary>
        /// Per-chunk header values, filled from chunk header lines and cleared by
        /// CommonResetChunkHeaders after every chunk.
        /// </summary>
        int m_chunkGarbeviaContentLength;
        int m_chunkGarbeviaImageIndex;
        int m_chunkGarbeviaPageId;
        int m_chunkTotalImages;
        string m_chunkContentEncoding = "";
        string m_chunkContentType = "";
        string m_chunkContentLocation = "";
        /// <summary>
        /// Colour as text; only a 7-character value such as #FF8000 is parsed into hex red, green
        /// and blue.
        /// </summary>
        string m_chunkGarbeviaImageConvertedToColor = "";
        /// <summary>
        /// Collects header bytes one character at a time until a CRLF ends the line.
        /// </summary>
        string m_chunkHeader = "";

        /// <summary>
        /// Clock ticks taken when the current request was queued, or 0 after Stop. Every async
        /// callback compares its stored id with this value to ignore superseded requests.
        /// </summary>
        long currentRequestId = 0;

        /// <summary>
        /// Passed back in every callback and used to stop all of this tab's requests.
        /// </summary>
        private int tabNumber;

        /// <summary>
        /// Replaced with a new Payload by each Navigate.
        /// </summary>
        public Payload PayloadData;

        /// <summary>
        /// Stores the callbacks, the connection manager and the tab number. The single 8192-byte
        /// response buffer is allocated here and reused by every read of every request.
        /// </summary>
        public UserAgentProxy(
            UserAgentLoadProgressCallbackType UserAgentLoadProgressCallback,
            UserAgentLoadResultCallbackType UserAgentLoadResultCallback,
            UserAgentDocumentCallbackType UserAgentDocumentCallback,
            UserAgentImageCallbackType UserAgentImageCallback,
            UserAgentImageAsColorCallbackType UserAgentImageAsColorCallback,
            ConnectionManager.ConnectionManager conn,
            int tab
            )
        {
            c_UserAgentLoadProgressCallback = UserAgentLoadProgressCallback;
            c_UserAgentLoadResultCallback = UserAgentLoadResultCallback;
            c_UserAgentDocumentCallback = UserAgentDocumentCallback;
            c_UserAgentImageCallback = UserAgentImageCallback;
            c_UserAgentImageAsColorCallback = UserAgentImageAsColorCallback;

            m_responseBuffer = new byte[BUFFER_SIZE];

            connectionManager = conn;
            tabNumber = tab;
        }

        /// <summary>
        /// Initiate Load Request to Proxy
        /// </summary>
        /// <param name="uri">target</param>
        /// <param name="referer">tab-specific referer</param>
        public void Load(Uri uri, string referer)
        {
            // A URL request; Navigate may still turn it into a dialog answer if a dialog flag is
            // set.
            m_reqType = REQ_URL;
            m_reqAddress = uri.OriginalString;
            
            //Remove the PostData only when its not the Promt (For both JS and Basic authentication)
            if (!m_isBasicAuthResponse && !m_isJSResponse) PostData = null;

            // Navigate runs synchronously only up to queueing the request; the reply is handled on
            // async callbacks.
            Navigate();
        }

        /// <summary>
        /// Initiate Event dispatching Request to Proxy
        /// </summary>
        /// <param name="reqEvent">request event</param>
        /// <param name="referer">translation request referer</param>
        /// <param name="pageId">proxy content page id</param>
        /// <param name="pointer">request specific pointer</param>
        /// <param name="inputData">post data</param>
        public void Event(int reqEvent, string referer, int pageId, int pointer,  string inputData)
        {
            // reqEvent is one of the REQ_ values. The referer serves as both target address and
            // referer, so the proxy URL path is taken from the referer.
            m_reqType = reqEvent;
            m_reqAddress = referer;
            m_reqReferer = referer;
            m_reqPageId = pageId;
            m_reqPointer = pointer;
            if (inputData != null)
            {
                PostData = Encoding.UTF8.GetBytes(encodePostData(inputData));
            }
            else
            {
                PostData = null;
            }

            Navigate();
        }

        /// <summary>
        /// Terminate response reading and stop downloading all the images
        /// </summary>
        public void Stop()
        {
            // Clearing the id first makes every callback still in flight for the old request see a
            // mismatch and stop.
            currentRequestId = 0;
            // Suppresses failure reports that the aborted connection may raise, until the next
            // Navigate.
            m_userStopped = true;
            m_abort = true;
            m_socketReadResponse = false;
            // Stops every request the manager holds for this tab, not only this object's current
            // one.
            connectionManager.Stop(tabNumber);
            WebClientClose();
            // GetDocument and GetImageChunk return these disposed streams until the next Navigate
            // replaces them.
            if (m_chunkDataStream != null)
            {
                m_chunkDataStream.Dispose();
            }
            if (m_uncompressedStream != null)
            {
                m_uncompressedStream.Dispose();
            }
        }

        /// <summary>
        /// Content location of the last response
        /// </summary>
        /// <returns>URI</returns>
        public string GetContentLocation()
        {
            return m_responseHttpHeaderContentLocation;
        }

        /// <summary>
        /// URI reported by the proxy for the last response
        /// </summary>
        /// <returns>URI</returns>
        public string GetURI()
        {
            return m_responseHttpHeaderGarbeviaURI;
        }

        /// <summary>
        /// Uncompressed document size reported by the proxy, -1 if unknown
        /// </summary>
        /// <returns>size</returns>
        public long GetUncompressedSize()
        {
            return m_responseHttpHeaderUncompressedSize;
        }

        /// <summary>
        /// Device ID Handshake: returns the previous address, if request is the 'device_ID' handshake
        /// </summary>
        /// <returns>URI</returns>
        public string GetRequestAddress()
        {
            // For an ordinary request this returns the address as given. During the handshake it
            // returns the page that triggered it, or an empty string if none is stored.
            if (m_reqAddress != "https://htdocs/device_ID")
            {
                return m_reqAddress;
            }
            if (prevURI != null)
            {
                return prevURI.OriginalString;
            }
            return "";
        }

        public int GetPageId()
        {
            return m_responseHttpHeaderGarbeviaPageId;
        }

        /// <summary>
        /// Download Request: File Name For the selected download
        /// </summary>
        /// <returns>file name</returns>
        public string GetContentDispositionFilename()
        {
            // Skips the fixed prefix attachment; filename=" by its length and takes the text up to
            // the next quote, so attachment; filename="a.zip" gives a.zip. With no header or no
            // closing quote, the result is proxydownload.
            string contentDispositionHeader = m_responseHeaders["Content-Disposition"];
            if (contentDispositionHeader != null)
            {
                String subString = contentDispositionHeader.Substring("attachment; filename=\"".Length);
                if (subString != null)
                {
                    int endQuoteIndex = subString.IndexOf("\"");
                    if (endQuoteIndex > -1)
                    {
                        String filename = subString.Substring(0, endQuoteIndex);
                        return filename;
                    }
                }
            }
            return "proxydownload";
        }

        public string GetContentType()
        {
            return m_responseHttpHeaderContentType;
        }

        public int GetContentLength()
        {
            return m_responseHttpHeaderContentLength;
        }

        public MemoryStream GetDocument()
        {
            return m_uncompressedStream;
        }

        public MemoryStream GetImageChunk()
        {
            return m_chunkDataStream;
        }

        public Payload GetPayload()
        {
            return PayloadData;
        }

        /// <summary>
        /// AuthenticationPrompts: Reset prompt options when user cancels the notification
        /// </summary>
        public void resetPromptResponse(string jsResponseType)
        {
            // Called with BasicAuth, JSPrompt or BadCert when the user cancels, so the next
            // Navigate sends a normal request; any other value changes nothing.
            if (jsResponseType.Equals("BasicAuth"))
            {
                m_isBasicAuthResponse = false;
            }
            else if (jsResponseType.Equals("JSPrompt"))
            {
                m_isJSResponse = false;
                m_isPromptResponse = false;
            }
            else if (jsResponseType.Equals("BadCert"))
            {
                m_isJSResponse = false;
                m_isConfirmBadCertificateResponse = false;
            }
        }

        /// <summary>
        /// Builds and queues one proxy request from the request fields. The steps run in this
        /// order: new payload and streams, dialog-answer override, target parsing, body generation,
        /// reset of response state and flags, start callback, token, proxy URL and headers, and
        /// finally the new request id. Any exception along the way is reported as NAV-01.
        /// </summary>
        private void Navigate()
        {
            PayloadData = new Payload();
            m_chunkDataStream = new MemoryStream();
            m_uncompressedStream = new MemoryStream();

            try
            {
                string host = "";
                string location = "/";
                bool reqUseSsl = false;
                m_isDownload = false;
                m_downloaded = 0;

                // A pending dialog answer overrides the request type set by Load or Event and
                // takes the page id of the response that raised the dialog. Basic auth wins over
                // confirm, prompt and alert, in that order.
                if (m_isBasicAuthResponse)
                {
                    m_reqType = REQ_BASIC_AUTH;
                    m_reqPageId = m_responseHttpHeaderGarbeviaPageId;
                }
                else if (m_isConfirmResponse || m_isConfirmBadCertificateResponse)
                {
                    m_reqType = REQ_JS_CONFIRM;
                    m_reqPageId = m_responseHttpHeaderGarbeviaPageId;
                }
                else if (m_isPromptResponse)
                {
                    m_reqType = REQ_JS_PROMPT;
                    m_reqPageId = m_responseHttpHeaderGarbeviaPageId;
                }
                else if (m_isAlertResponse)
                {
                    m_reqType = REQ_JS_ALERT;
                    m_reqPageId = m_responseHttpHeaderGarbeviaPageId;
                }

                // An SSL redirect forces the SSL proxy even for an http address.
                if (m_reqType == REQ_SSLREDIRECT)
                {
                    reqUseSsl = true;
                }
                else if (m_reqType == REQ_DOWNLOAD)
                {
                    m_isDownload = true;
                }
                
                if (m_reqAddress.StartsWith("http://"))
                {
                    string srcNoProto = m_reqAddress.Substring(7);
                    string[] split = srcNoProto.Split('/');
                    host = split[0];
                    if (split.Length > 1)
                    {
                        location = srcNoProto.Substring(host.Length);
                    }
                }
                else if (m_reqAddress.StartsWith("https://"))
                {
                    // An https target always goes through the SSL proxy.
                    reqUseSsl = true;
                    string srcNoProto = m_reqAddress.Substring(8);
                    string[] split = srcNoProto.Split('/');
                    host = split[0];
                    if (split.Length > 1)
                    {
                        location = srcNoProto.Substring(host.Length);
                    }
                }
                else
                {
                    string[] split = m_reqAddress.Split('/');
                    host = split[0];
                    if (split.Length > 1)
                    {
                        location = m_reqAddress.Substring(host.Length);
                    }
                }

                // The target host travels URL-encoded in the body and in the host header; the
                // proxy URL itself uses only the target's path.
                host = HttpUtility.UrlEncode(host);

                // The body is built before the response fields are cleared, because it uses
                // m_reqPageId, which the dialog override above took from the previous response.
                m_postData = ProxyRequestBinaryBody.Generate(m_reqType, host, m_reqReferer, m_reqPageId, m_reqPointer, PostData, ImageQualityLevel);

                // From here on, the getters describe only the new response; -1 marks the document
                // size as unknown.
                m_responseHttpHeaderContentType = "";
                m_responseHttpHeaderContentLength = 0;
                m_responseHttpHeaderContentLocation = "";
                m_responseHttpHeaderTransferEncoding = "";
                m_responseHttpHeaderGarbeviaEventType = "";
                m_responseHttpHeaderGarbeviaURI = "";
                m_responseHttpHeaderGarbeviaPageId = 0;
                m_responseHttpHeaderUncompressedSize = -1;

                // The flags are cleared after the override has used them, so each dialog answer is
                // sent only once.
                m_isBasicAuthResponse = false;
                m_isProxyAuthResponse = false;
                m_isPageResponse = false;
                m_readingChunkHeaders = false;
                m_chunkHeader = "";
                m_abort = false;
                m_chunkCount = 0;
                m_gotImages = 0;
                m_totalImages = 0;
                m_userStopped = false;
                m_isJSResponse = false;
                m_isAlertResponse = false;
                m_isConfirmResponse = false;
                m_isPromptResponse = false;
                m_isConfirmBadCertificateResponse = false;

                // Prev URI can be used in 'Device ID Handshake'. It is read here, after m_userStopped
                // is cleared, so an address the Uri class cannot read, such as one without a scheme,
                // is reported as failure "NAV-01" instead of thrown to the caller.
                if (!string.IsNullOrWhiteSpace(m_reqAddress) 
                    && (m_reqAddress != "https://htdocs/device_ID"))
                {
                    prevURI = new Uri(m_reqAddress);
                }

                // The handshake request is marked as a proxy-auth exchange and is sent without a
                // token.
                if (m_reqAddress == "https://htdocs/device_ID")
                {
                    m_isProxyAuthResponse = true;
                }

                m_chunkDataStream.SetLength(0);
                m_chunkDataStream.Position = 0;

                // Downloads raise no start callback. Other requests report a plain or SSL start to
                // match the proxy that will be used.
                if (!m_isDownload)
                {
                    if (!reqUseSsl)
                    {
                        c_UserAgentLoadResultCallback.Invoke(PAGELOAD_START, null, tabNumber);
                    }
                    else
                    {
                        c_UserAgentLoadResultCallback.Invoke(PAGELOAD_START_SSL, null, tabNumber);
                    }
                }

                // No token is sent for the handshake or while DeviceId is empty.
                string proxytoken = null;
                if ((m_reqAddress != "https://htdocs/device_ID") 
                    && (DeviceId.Length > 0))
                {
                    DateTime refTime = new DateTime(1970, 1, 1);        //defined not in milliseconds
                    DateTime now = DateTime.Now;
                    // Milliseconds since 1970-01-01 by the local clock, plus DeviceOffset; an
                    // offset of -2000 moves the token time two seconds back.
                    long nowMs = (now.Ticks - refTime.Ticks) / TimeSpan.TicksPerMillisecond;
                    nowMs += DeviceOffset;

                    // URL and download tokens are generated from the target address; event and
                    // dialog tokens are generated from the page id and PostData instead.
                    if (m_reqType == REQ_URL || m_reqType == REQ_DOWNLOAD)
                    {
                        proxytoken = ProxyToken.Generate(this.DeviceId, this.DeviceKey, m_reqAddress, null, nowMs);
                    }
                    else
                    {
                        proxytoken = ProxyToken.Generate(this.DeviceId, this.DeviceKey, m_reqPageId.ToString(), PostData, nowMs);
                    }
                }

                // strings
                string proxyUrl = @"";
                if (!reqUseSsl)
                {
                    proxyUrl = @"http://" + ProxyServerTCP.Host;
                    if (ProxyServerTCP.Port != 80)
                    {
                        proxyUrl += @":" + ProxyServerTCP.Port.ToString();
                    }
                    proxyUrl += location;
                }
                else
                {
                    proxyUrl = @"https://" + ProxyServerSSL.Host;
                    if (ProxyServerSSL.Port != 443)
                    {
                        proxyUrl += @":" + ProxyServerSSL.Port.ToString();
                    }
                    proxyUrl += location;
                }

                // The request is only created here. The connection manager starts it later and
                // calls WebClientRequestStreamCallback with the queued WebRequestData as its
                // state.
                HttpWebRequest webClientRequest = (HttpWebRequest)WebRequest.Create(proxyUrl);
                m_webClientRequest = webClientRequest;
                // Turns off read buffering, so body bytes reach the data callback as they arrive
                // instead of after the whole response.
                webClientRequest.AllowReadStreamBuffering = false;

                // Write Headers
                switch (Protocol)
                {
                    // Recommended Headers for Protocol 1
                    case 1:
                        // Protocol 1 posts the binary body and names the target host in its own
                        // header.
                        webClientRequest.Method = "POST";
                        webClientRequest.UserAgent = UserAgentString.Instance.Get();

                        webClientRequest.ContentType = "application/octet-stream";
                        webClientRequest.Headers[@"x-nokiabrowser-host"] = host;
                        webClientRequest.Headers[@"x-nb-content"] = this.ContentDeliveryType;

                        if (DeviceId.Length > 0)
                            webClientRequest.Headers[@"x-device-id"] = DeviceId;

                        if ((proxytoken != null) 
                            && (m_reqAddress != "https://htdocs/device_ID"))
                        {
                            m_webClientRequest.Headers["X-Nokia-Proxy-Token"] = proxytoken;
                        }

                        break;

                    // Recommended Headers for Protocol 2
                    case 2:
                        // Protocol 2 uses GET with fixed info and cba header values.
                        webClientRequest.Method = "GET";
                        webClientRequest.UserAgent = UserAgentString.Instance.Get();
                        webClientRequest.Headers["Garbevia-J2ME-Host"] = host;
                        webClientRequest.Headers["X-NOKIABROWSER-INFO"] = "View-Mode=dv,Image_Quality=4,MNC=123456,MCC=,NetworkID=id,ExpectedContent=text,Cookies=visited";
                        webClientRequest.Headers["x-nokia-cba"] = "process=qw, window=1";

                        if (DeviceId.Length > 0)
                            webClientRequest.Headers["Garbevia-Device-Id"] = DeviceId;

                        if ((proxytoken != null) 
                            && (m_reqAddress != "https://htdocs/device_ID"))
                        {
                            webClientRequest.Headers["X-Nokia-Proxy-Token"] = proxytoken;
                        }

                        break;
                }

                //Send request to the server
                m_socketReadResponse = true;
                // The new id makes callbacks of any earlier request from this object mismatch from
                // now on; Stop sets it back to 0.
                currentRequestId = DateTime.Now.Ticks;
                // Priority 7 and the tab number go to the manager, which decides when the request
                // starts and can stop it per tab.
                connectionManager.AddToQueue(new WebRequestData()
                {
                    webRequest = webClientRequest,
                    callback = WebClientRequestStreamCallback,
                    tabNumber = tabNumber,
                    location = location,
                    priority = 7,
                    stateData = currentRequestId
                }
                );
            }
            catch (Exception ex)
            {
                // Stops the request if it was already created, then reports the failure unless the
                // user stopped the load.
                WebClientClose();
                CommonProcessRequestFailed("NAV-01: " + ex.Message);
            }
        }

        #region WebClient

        /// <summary>
        /// Runs when the request stream is ready. It writes the generated body, then asks for the
        /// response, copying the request id from the queued WebRequestData into a ResponseState so
        /// later callbacks can check it.
        /// </summary>
        private void WebClientRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            // Progress moves through fixed steps: 0.20 here, 0.25 once sent, 0.30 at headers, 0.40
            // and 0.45 for the main document, and 0.5 to 1.0 for images.
            c_UserAgentLoadProgressCallback.Invoke(0.20f, tabNumber, m_isDownload);

            //Handler for 'WebClientRequestStreamCallback'
            HttpWebRequest webClientRequest = ((WebRequestData)asynchronousResult.AsyncState).webRequest;
            ResponseState responseState = new ResponseState( (Int64)( ((WebRequestData)asynchronousResult.AsyncState).stateData ), webClientRequest, null);

            try
            {
                using (Stream requestStream = webClientRequest.EndGetRequestStream(asynchronousResult))
                {
                    //This writes the POST data...
                    requestStream.Write(m_postData, 0, m_postData.Length);
                    requestStream.Close();
                }

                responseState.webRequest.BeginGetResponse(WebClientResponseCallback, responseState);
                c_UserAgentLoadProgressCallback.Invoke(0.25, tabNumber, m_isDownload);
            }
            catch (Exception ex)
            {
                WebClientClose();
                CommonProcessRequestFailed("WCRSC-01: " + ex.Message);
            }
        }

        /// <summary>
        /// State passed to the response callbacks. It holds the request id stamped at queue time,
        /// plus the request for the response callback or the stream for data reads.
        /// </summary>
        private class ResponseState
        {
            public Int64 requestId;
            public HttpWebRequest webRequest;
            public Stream responseStream;
            public ResponseState(Int64 id, HttpWebRequest request, Stream stream)
            {
                requestId = id;
                webRequest = request;
                responseStream = stream;
            }
        }

        /// <summary>
        /// Handles the response headers. HttpWebRequest reports non-success statuses by throwing
        /// WebException from EndGetResponse, so error statuses are mostly handled in the catch
        /// below.
        /// </summary>
        private void WebClientResponseCallback(IAsyncResult asynchronousResult)
        {
            //Handler for 'WebClientResponseCallback'
            try
            {
                HttpWebRequest webClientRequest = ((ResponseState)asynchronousResult.AsyncState).webRequest;
                Int64 requestid = ((ResponseState)asynchronousResult.AsyncState).requestId;
                HttpWebResponse webClientResponse = (HttpWebResponse)( webClientRequest.EndGetResponse(asynchronousResult) );

                switch (webClientResponse.StatusCode)
                {
                    case HttpStatusCode.OK:
                    {
                        // A 200 for a request that has since been replaced or stopped is left
                        // unread.
                        if (requestid == currentRequestId)
                        {
                            c_UserAgentLoadProgressCallback.Invoke(0.30f, tabNumber, m_isDownload);

                            m_responseHeaders = webClientResponse.Headers;
                            // Returns false when the headers alone settle the load, as for a
                            // handshake, an SSL redirect or a download event.
                            bool cont = CommonProcessResponseHeaders();

                            if (cont)
                            {
                                ResponseState responseState = new ResponseState(requestid, null, webClientResponse.GetResponseStream());
                                // Reads start at offset 0 of the shared buffer, and each read's
                                // bytes are fully processed before the next read is issued.
                                responseState.responseStream.BeginRead(m_responseBuffer, 0, BUFFER_SIZE, WebClientResponseDataCallback, responseState);
                            }
                        }

                        break;
                    }

                    // Any status other than 200 that reaches here without throwing is reported as
                    // WCRC-01.
                    case HttpStatusCode.ProxyAuthenticationRequired:
                    default:
                    {
                        WebClientClose();
                        CommonProcessRequestFailed("WCRC-01: Invalid HTTP Status " + webClientResponse.StatusCode);
                        return;
                    }
                }
            }
            catch (WebException ex)
            {
                //http://msdn.microsoft.com/en-us/library/system.net.httpstatuscode.aspx
                if (ex == null)
                {
                    return;
                }
                // A request that got no reply (timeout, DNS failure, refused connection) is reported
                // as failed, unless Stop or a newer request has replaced it.
                if (ex.Response == null)
                {
                    if (((ResponseState)asynchronousResult.AsyncState).requestId == currentRequestId)
                    {
                        WebClientClose();
                        CommonProcessRequestFailed("WCRC-02: " + ex.Message);
                    }
                    return;
                }
                // The error response still carries headers, and the branches below use them.
                HttpStatusCode hsc = ((HttpWebResponse)ex.Response).StatusCode;
                switch (hsc)
                {
                    // On 407, the headers go through the proxy-auth path, which may load the
                    // stored page again or start a handshake.
                    case HttpStatusCode.ProxyAuthenticationRequired:
                        WebClientClose();
                        m_isProxyAuthResponse = true;
                        m_responseHeaders = ((HttpWebResponse)ex.Response).Headers;
                        CommonProcessResponseHeaders();
                        break;

                    // On 401, the header path raises PAGELOAD_BASIC_AUTH_REQUIRED and keeps the
                    // page id for the answer.
                    case HttpStatusCode.Unauthorized:
                        WebClientClose();
                        m_isBasicAuthResponse = true;
                        m_responseHeaders = ((HttpWebResponse)ex.Response).Headers;
                        CommonProcessResponseHeaders();
                        break;

                    // Status 621 raises a bad-certificate confirm; setting m_isJSResponse also
                    // makes Load keep PostData for the answer.
                    case (HttpStatusCode)621:
                        WebClientClose();
                        m_isConfirmBadCertificateResponse = true;
                        m_isJSResponse = true;
                        m_responseHeaders = ((HttpWebResponse)ex.Response).Headers;
                        CommonProcessResponseHeaders();
                        break;

                    // Other errors still parse their headers, so an event type in them is acted
                    // on, and then the numeric status is reported, for example 403.
                    default:
                        c_UserAgentLoadProgressCallback.Invoke(0.30f, tabNumber, m_isDownload);
                        m_responseHeaders = ((HttpWebResponse)ex.Response).Headers;
                        CommonProcessResponseHeaders();
                        CommonProcessRequestFailed(((int)hsc).ToString()); //403 trumps over 407
                        break;
                }
            }
            catch(System.ArgumentException)
            {
                // An ArgumentException from reading the response is reported as WCRC-03.
                CommonProcessRequestFailed("WCRC-03: Response ArgumentException");
            }
        }

        /// <summary>
        /// Processes one read of the body. It issues the next read only while the request is
        /// current, reading is on and the last read returned bytes; a read of 0 bytes means the
        /// stream ended, which ends the chain.
        /// </summary>
        private void WebClientResponseDataCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                Stream responseStream = ((ResponseState)asynchronousResult.AsyncState).responseStream;
                Int64 requestid = ((ResponseState)asynchronousResult.AsyncState).requestId;
                // A read that completes after the request was replaced or stopped is neither ended
                // nor processed.
                if (requestid == currentRequestId)
                {
                    int readLength = responseStream.EndRead(asynchronousResult);

                    // The bytes always start at offset 0 of m_responseBuffer.
                    CommonProcessResponseData(0, readLength, requestid);

                    //If we do not continue reading response data, we will close the connection
                    if (readLength > 0)
                    {
                        if (m_socketReadResponse)
                        {
                            // Checked again because processing may have stopped this request, or
                            // started a new one, through a callback.
                            if (requestid == currentRequestId)
                            {
                                ResponseState responseState = new ResponseState(requestid, null, responseStream);
                                responseState.responseStream.BeginRead(m_responseBuffer, 0, BUFFER_SIZE, WebClientResponseDataCallback, responseState);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WebClientClose();
                if (e.Message != "KeyNotFoundException")
                    CommonProcessRequestFailed("WCRDC-01: " + e.Message);
            }
        }

        /// <summary>
        /// Stops only this object's last request through the manager, whereas Stop halts the whole
        /// tab and resets state. Before the first Navigate it does nothing.
        /// </summary>
        public void WebClientClose()
        {
            if (m_webClientRequest != null)
            {
                connectionManager.Stop(m_webClientRequest);
            }
        }

        #endregion

        #region Common Handling

        /// <summary>
        /// Every failure goes out as PAGELOAD_FAILED with a code string. After Stop, and until the
        /// next Navigate, failures are swallowed.
        /// </summary>
        private void CommonProcessRequestFailed(string code)
        {
            if (!m_userStopped)
            {
                c_UserAgentLoadResultCallback.Invoke(PAGELOAD_FAILED, code, tabNumber);
            }
        }

        /// <summary>
        /// Decides what the response means from its headers and returns true only when the body
        /// should be read. Handshake, proxy-auth, basic-auth, bad-certificate, SSL-redirect and
        /// download replies are handled from headers alone and return false.
        /// </summary>
        private bool CommonProcessResponseHeaders()
        {
            c_UserAgentLoadProgressCallback.Invoke(0.30f, tabNumber, m_isDownload);

            //handle 'proxy device_id handshake' here, since nothing can be more different
            if (m_reqAddress == "https://htdocs/device_ID")
            {
                // On a handshake reply, the UTC value is reported if present; the id and key are
                // always reported, as empty strings when missing.
                string utc = m_responseHeaders["X-Nokia-Proxy-UTC"];
                string id = m_responseHeaders["Garbevia-Device-Id"];
                string key = m_responseHeaders["X-Nokia-Proxy-Token"];
                if (utc != null)
                {
                    c_UserAgentLoadResultCallback.Invoke(PAGELOAD_NEWDEVICEUTC, utc, tabNumber);
                }

                if (id != null)
                {
                    c_UserAgentLoadResultCallback.Invoke(PAGELOAD_NEWDEVICEID, id, tabNumber);
                }
                else
                {
                    c_UserAgentLoadResultCallback.Invoke(PAGELOAD_NEWDEVICEID, "", tabNumber);
                }

                if (key != null)
                {
                    c_UserAgentLoadResultCallback.Invoke(PAGELOAD_NEWDEVICEKEY, key, tabNumber);
                }
                else
                {
                    c_UserAgentLoadResultCallback.Invoke(PAGELOAD_NEWDEVICEKEY, "", tabNumber);
                }

                // When both id and key are present, the stored page is loaded again. Load stamps a
                // new request id, so the rest of this handshake response is ignored.
                if (id != null && key != null)
                {
                    c_UserAgentLoadResultCallback.Invoke(PAGELOAD_PROXY_AUTH_UPDATE, "PROXYAUTH_URL", tabNumber);
                    if (prevURI != null)
                    {
                        Load(prevURI, "");
                    }
                }
                else
                {
                    // On the first failure the handshake is retried once, with DeviceId set to the
                    // fixed handshake string. On the second, the counter is reset, the key and
                    // stored page are cleared, and PAGELOAD_PROXY_SECURE_HANDSHAKE_FAILED is
                    // reported.
                    if (m_reRequestCount == 0)
                    {
                        //re-request only once
                        m_reRequestCount++;
                        DeviceId = "HANDSHAKE65535577228282";
                        Load(new Uri("https://htdocs/device_ID"), "");
                        return false;
                    }
                    else
                    {
                        //restart to error page
                        m_reRequestCount = 0;
                        c_UserAgentLoadResultCallback.Invoke(PAGELOAD_NEWDEVICEKEY, "", tabNumber);
                        prevURI = null;
                        c_UserAgentLoadResultCallback.Invoke(PAGELOAD_PROXY_SECURE_HANDSHAKE_FAILED, "", tabNumber);
                    }
                }
                return false;
            }

            //handle 'device_key proxy authentication' here, since nothing can be more different
            if (m_isProxyAuthResponse)
            {
                // When the offset header is present, it is reported as the new device offset and
                // the stored page is loaded again.
                string offset = m_responseHeaders["X-Nokia-Proxy-Offset"];
                if (offset != null)
                {
                    c_UserAgentLoadResultCallback.Invoke(PAGELOAD_NEWDEVICEOFFSET, offset, tabNumber);
                    c_UserAgentLoadResultCallback.Invoke(PAGELOAD_PROXY_AUTH_UPDATE, "PROXYAUTH_OFFSET", tabNumber);
                    if (prevURI != null)
                    {
                        Load(prevURI, "");
                    }
                    return false;
                }
                else
                {
                    // A reason of Denied or Error leads to one handshake attempt, then to
                    // PAGELOAD_PROXY_AUTH_DENIED carrying the reason; other reasons end here with
                    // no callback.
                    string reason = m_responseHeaders["X-Nokia-Proxy-Reason"];

                    //"Denied" has been replaced with (Error)
                    if (reason == "Denied" || reason == "Error") //we can not continue with processing further anything
                    {
                        if (m_reRequestCount == 0)
                        {
                            //'device_ID' (handshake)
                            //==========================
                            m_reRequestCount++;         //re-request only once
                            DeviceId = "HANDSHAKE65535577228282";
                            this.Load(new Uri("https://htdocs/device_ID"), "");
                            return false;
                        }
                        else
                        {
                            //restart to error page
                            m_reRequestCount = 0;
                            c_UserAgentLoadResultCallback.Invoke(PAGELOAD_NEWDEVICEKEY, "", tabNumber);
                            prevURI = null;
                            c_UserAgentLoadResultCallback.Invoke(PAGELOAD_PROXY_AUTH_DENIED, reason, tabNumber);
                        }
                    }
                }
                return false;
            }

            // A normal reply arrived, so there is no longer a page to replay after a handshake, and a
            // later refusal may start a handshake again.
            prevURI = null;
            m_reRequestCount = 0;

            // For basic auth, the URI to show and the page id for the answer come from headers,
            // with the URI falling back to the request address; a missing page id converts to 0.
            if (m_isBasicAuthResponse)
            {
                m_responseHttpHeaderGarbeviaURI = m_responseHeaders["Garbevia-URI"];
                if (m_responseHttpHeaderGarbeviaURI == null)
                {
                    m_responseHttpHeaderGarbeviaURI = m_reqAddress;
                }
                m_responseHttpHeaderGarbeviaPageId = Convert.ToInt32(m_responseHeaders["Garbevia-Page-Id"]);
                c_UserAgentLoadResultCallback.Invoke(PAGELOAD_BASIC_AUTH_REQUIRED, string.Empty, tabNumber);
                return false;
            }
            else if (m_isConfirmBadCertificateResponse)
            {
                m_responseHttpHeaderGarbeviaURI = m_responseHeaders["Garbevia-URI"];
                if (m_responseHttpHeaderGarbeviaURI == null)
                {
                    m_responseHttpHeaderGarbeviaURI = m_reqAddress;
                }
                m_responseHttpHeaderGarbeviaPageId = Convert.ToInt32(m_responseHeaders["Garbevia-Page-Id"]);
                c_UserAgentLoadResultCallback.Invoke(PAGELOAD_JSCONFIRM_BAD_CERTIFICATE, string.Empty, tabNumber);
                return false;
            }

            // Records each header's text size in the payload and keeps the values this class uses;
            // for example, Content-Type: text/html adds 12 + 2 + 9 = 23.
            foreach (string key in m_responseHeaders.AllKeys)
            {
                string value = m_responseHeaders[key];

                PayloadData.DataHttpResponseHeaders += key.Length;
                PayloadData.DataHttpResponseHeaders += 2;               // 1 for ':', 1 for ' '
                PayloadData.DataHttpResponseHeaders += value.Length;

                switch (key)
                {
                    case "Content-Location":
                        m_responseHttpHeaderContentLocation = value;
                        break;
                    case "Content-Type":
                        m_responseHttpHeaderContentType = value;
                        break;
                    case "Transfer-Encoding":
                        m_responseHttpHeaderTransferEncoding = value;
                        break;
                    case "Garbevia-Event-Type":
                        m_responseHttpHeaderGarbeviaEventType = value;
                        break;
                    case "Garbevia-URI":
                        m_responseHttpHeaderGarbeviaURI = value;
                        break;
                    case "Content-Length":
                        m_responseHttpHeaderContentLength = Convert.ToInt32(value);
                        break;
                    case "Garbevia-Content-Length":
                        m_responseHttpHeaderGarbeviaContentLength = Convert.ToInt32(value);
                        break;
                    case "Garbevia-Page-Id":
                        m_responseHttpHeaderGarbeviaPageId = Convert.ToInt32(value);
                        break;
                    case "Garbevia-Device-Id":
                        //We need the new device id as soon as possible
                        c_UserAgentLoadResultCallback.Invoke(PAGELOAD_NEWDEVICEID, value, tabNumber);
                        break;
                    case "X-NOV-Docsize":
                        m_responseHttpHeaderUncompressedSize = Convert.ToInt64(value);
                        break;
                }
            }

            PayloadData.DataHttpResponseHeaders += 2;				// 'CRLF'

            // JS dialog events make the body be collected whole. A SecureClientConnection event
            // stops this load and asks the browser to load the content location over SSL. A
            // download event stops the load and passes Content-Disposition on.
            if (m_responseHttpHeaderGarbeviaEventType != null)
            {
                switch (m_responseHttpHeaderGarbeviaEventType)
                {
                    case "JSAlert":
                    case "JSConfirm":
                    case "JSPrompt":
                        m_isJSResponse = true;
                        break;
                    case "SecureClientConnection":
                        Stop();
                        c_UserAgentLoadResultCallback.Invoke(PAGELOAD_SSLREDIRECT, m_responseHttpHeaderContentLocation, tabNumber);
                        return false;
                    case "ovi-download":
                        Stop();
                        string contentDisp = m_responseHeaders["Content-Disposition"];
                        c_UserAgentLoadResultCallback.Invoke(PAGELOAD_DOWNLOAD, contentDisp, tabNumber);
                        return false;
                }
            }

            // Only application/octet-stream bodies are parsed as chunks, starting in header mode.
            // Other bodies are read but dropped unless the JS or download handling applies.
            if (m_responseHttpHeaderContentType == "application/octet-stream")
            {
                m_isPageResponse = true;
                m_readingChunkHeaders = true;
            }

            // Clears chunk fields left by any earlier response before parsing starts.
            CommonResetChunkHeaders();

            return true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="length"></param>
        /// <param name="requestId"></param>
        private void CommonProcessResponseData(int offset, int length, Int64 requestId)
        {
            // Three modes are checked in order: a JS dialog body collected whole, a download
            // streamed to the writer, or a page body parsed as chunks.
            if (m_isJSResponse)
            {
                // write to memory, if total amount of data is received, output is compiled

                m_chunkDataStream.Write(m_responseBuffer, offset, length);

                // The dialog fires only when the collected length equals Content-Length exactly.
                // For example, with 30 announced and reads of 20 and then 10, it fires on the
                // second read.
                if (m_chunkDataStream.Length == m_responseHttpHeaderContentLength)
                {
                    // Buffer the data
                    byte[] buffer = m_chunkDataStream.ToArray();

                    // Convert the content stream to a string
                    string response = Encoding.UTF8.GetString(buffer, 0, buffer.Length);

                    c_UserAgentLoadProgressCallback.Invoke(1.0, tabNumber, m_isDownload);
                    // Stops further reads before the browser hears of the dialog, so the request
                    // that answers it cannot be stopped by this one. Stop then also clears the
                    // request id so that late callbacks are ignored.
                    m_socketReadResponse = false;
                    Stop();
                    // The dialog flag set here is read by the next Navigate, which sends the
                    // answer as REQ_JS_ALERT, REQ_JS_CONFIRM or REQ_JS_PROMPT.
                    switch (m_responseHttpHeaderGarbeviaEventType)
                    {
                        case "JSAlert":
                            m_isAlertResponse = true;
                            c_UserAgentLoadResultCallback.Invoke(PAGELOAD_JSALERT, response, tabNumber);
                            break;
                        case "JSConfirm":
                            m_isConfirmResponse = true;
                            c_UserAgentLoadResultCallback.Invoke(PAGELOAD_JSCONFIRM, response, tabNumber);
                            break;
                        case "JSPrompt":
                            m_isPromptResponse = true;
                            c_UserAgentLoadResultCallback.Invoke(PAGELOAD_JSPROMPT, response, tabNumber);
                            break;
                    }
                }
                return;
            }

            if (m_isDownload)
            {
                // Bytes go straight to the writer, because the buffer is reused by the next read.
                DownloadBinaryWriter.Write(m_responseBuffer, offset, length);

                // Send general progress
                m_downloaded += length;

                double downloaded = m_downloaded;
                double contentLength = m_responseHttpHeaderContentLength;
                // Progress is bytes so far over Content-Length; 4096 of 16384 gives 0.25.
                double prog = downloaded/contentLength;

                c_UserAgentLoadProgressCallback.Invoke(prog, tabNumber, m_isDownload);
                // The Stop after the completion callback ends the read chain.
                if (m_downloaded >= m_responseHttpHeaderContentLength)
                {
                    c_UserAgentLoadResultCallback.Invoke(PAGELOAD_DOWNLOAD_COMPLETE, null, tabNumber);
                    Stop();
                }
                return;
            }

            // Each chunk is a set of header lines of the form Name: value ending in CRLF, then a
            // blank line, then Content-Length bytes of data. A chunk whose Content-Type is Done
            // ends the page.
            if (m_isPageResponse)
            {
                int index = 0;
                bool didBreak = false;
                int indexer = 0;

                // no response data if length is zero, get out of here
                if (length == 0)
                {
                    // A read of 0 bytes in a page body means the stream ended without a Done
                    // chunk, so the load fails with the content location.
                    c_UserAgentLoadProgressCallback.Invoke(1.0, tabNumber, m_isDownload);
                    c_UserAgentLoadResultCallback.Invoke(PAGELOAD_FAILED, m_responseHttpHeaderContentLocation, tabNumber);
                    didBreak = true;
                    m_socketReadResponse = false;
                    Stop();
                    return;
                }

                // Runs until the buffer is used up, Stop sets m_abort, or the request is replaced.
                // Each pass either reads header bytes or copies data bytes.
                for (; !m_abort && index < length; )
                {
                    if (m_readingChunkHeaders)
                    {
                        //need more chunk headers here
                        while (index < length)
                        {
                            // A callback during this loop can stop this request or start another,
                            // and the loop then leaves the rest of the buffer unread.
                            if (requestId != currentRequestId)
                            {
                                break;
                            }
                            indexer = offset + (index++);
                            // Each byte is taken as one char, so header lines are treated as
                            // single-byte text.
                            m_chunkHeader += (char)m_responseBuffer[indexer];
                            PayloadData.DataChunkHeaders++;
                            if (m_chunkHeader.EndsWith("\r\n"))
                            {
                                m_chunkHeader = m_chunkHeader.Substring(0, m_chunkHeader.Length - 2);

                                // An empty line ends this chunk's headers. The data stream is
                                // cleared so it holds only this chunk, which also drops the
                                // previous image's bytes from GetImageChunk.
                                if (m_chunkHeader.Length == 0)
                                {
                                    m_chunkDataStream.SetLength(0);
                                    m_chunkDataStream.Position = 0;

                                    if (m_chunkContentType == "Done")
                                    {
                                        c_UserAgentLoadProgressCallback.Invoke(1.0, tabNumber, m_isDownload);
                                        // Stopped before the browser hears of it, so a request it
                                        // starts at once is not stopped by this one.
                                        m_socketReadResponse = false;
                                        Stop();
                                        c_UserAgentLoadResultCallback.Invoke(PAGELOAD_DONE, m_responseHttpHeaderContentLocation, tabNumber);
                                        didBreak = true;
                                        return;
                                    }
                                    else if (m_chunkContentLength > 0)
                                    {
                                        // Data starts within the same buffer. If more bytes remain
                                        // than the chunk needs, exactly its length is copied and
                                        // the chunk is processed now; otherwise everything left is
                                        // copied and data mode waits for more. For example, 1000
                                        // wanted with 3000 left copies 1000 and parses the next
                                        // header from the other 2000.
                                        m_wantChunkData = m_chunkContentLength;
                                        int gotChunkData = length - index;

                                        if (gotChunkData > m_wantChunkData)
                                        {
                                            gotChunkData = m_wantChunkData;
                                            m_chunkDataStream.Write(m_responseBuffer, index + offset, gotChunkData);
                                            index += gotChunkData;
                                            CommonProcessChunk();
                                            CommonResetChunkHeaders();

                                            //read next chunk header
                                            m_readingChunkHeaders = true;
                                            m_chunkHeader = "";
                                            break;
                                        }

                                        // seems we have less then actually we want from chunk already in the buffer, read all
                                        m_chunkDataStream.Write(m_responseBuffer, index + offset, gotChunkData);
                                        index += gotChunkData;
                                        // When the rest of the buffer exactly fills the chunk, the
                                        // wanted count drops to 0 and the data branch processes
                                        // the chunk on the next read.
                                        m_wantChunkData -= gotChunkData;
                                        m_readingChunkHeaders = false;
                                        m_chunkHeader = "";
                                        break;
                                    }
                                    else if (m_chunkGarbeviaImageConvertedToColor.Length > 0)
                                    {
                                        // invoke callback function with Alpha 0xFF and given color
                                        byte a = 255;
                                        byte r = 0;
                                        byte g = 0;
                                        byte b = 0;
                                        // Only a 7-character value such as #FF8000 is parsed,
                                        // giving r 255, g 128 and b 0; any other length yields
                                        // opaque black.
                                        if (m_chunkGarbeviaImageConvertedToColor.Length == 7)
                                        {
                                            string rs = m_chunkGarbeviaImageConvertedToColor.Substring(1, 2);
                                            string gs = m_chunkGarbeviaImageConvertedToColor.Substring(3, 2);
                                            string bs = m_chunkGarbeviaImageConvertedToColor.Substring(5, 2);
                                            r = Convert.ToByte(rs, 16);
                                            g = Convert.ToByte(gs, 16);
                                            b = Convert.ToByte(bs, 16);
                                        }
                                        // Colour chunks carry no data and are reported at once;
                                        // they pass through neither CommonProcessChunk nor the
                                        // image count.
                                        c_UserAgentImageAsColorCallback.Invoke(m_chunkGarbeviaImageIndex, a, r, g, b, tabNumber);
                                    }

                                    // A chunk with neither data nor colour only resets the header
                                    // fields.
                                    CommonResetChunkHeaders();
                                }
                                else
                                {
                                    // Lines are split at the first colon-space, and lines without
                                    // one or with unknown names are ignored. Numeric values must
                                    // parse as integers.
                                    int p = m_chunkHeader.IndexOf(": ");
                                    if (p > -1)
                                    {
                                        string hdr = m_chunkHeader.Substring(0, p);
                                        string val = m_chunkHeader.Substring(p + 2, m_chunkHeader.Length - p - 2);

                                        switch (hdr)
                                        {
                                            case "Content-Type":
                                                m_chunkContentType = val;
                                                break;

                                            case "Content-Location":
                                                m_chunkContentLocation = val;
                                                break;

                                            case "Content-Length":
                                                m_chunkContentLength = Convert.ToInt32(val);
                                                break;

                                            case "Content-Encoding":
                                                m_chunkContentEncoding = val;
                                                break;

                                            case "Garbevia-Page-Id":
                                                m_chunkGarbeviaPageId = Convert.ToInt32(val);
                                                break;

                                            case "Total-Images":
                                                m_chunkTotalImages = Convert.ToInt32(val);
                                                break;

                                            case "Garbevia-Content-Length":
                                                m_chunkGarbeviaContentLength = Convert.ToInt32(val);
                                                break;

                                            case "Garbevia-Image-Index":
                                                m_chunkGarbeviaImageIndex = Convert.ToInt32(val);
                                                break;

                                            case "Garbevia-Image-Converted-To-Color":
                                                m_chunkGarbeviaImageConvertedToColor = val;
                                                break;

                                            // The document size may also arrive per chunk, and it
                                            // overrides the response header value.
                                            case "X-NOV-Docsize":
                                                m_responseHttpHeaderUncompressedSize = Convert.ToInt64(val);
                                                break;
                                        }
                                    }
                                }
                                // Each completed line is cleared before the next byte is read.
                                m_chunkHeader = "";
                            }
                        }
                    }
                    else
                    {
                        //write all the chunk data, multiple iterations if needed
                        //We need to verify this request is still possible as the tab might be closed
                        if (requestId != currentRequestId)
                        {
                            // Returns without processing, because a newer request now owns the
                            // streams.
                            return;
                        }

                        // In data mode, 5000 wanted with 8192 read copies 5000, processes the
                        // chunk and returns to header mode for the remaining 3192. With only 3000
                        // read, it copies 3000 and leaves 2000 wanted.
                        int gotChunkData = length - index;

                        if (gotChunkData >= m_wantChunkData)
                        {
                            gotChunkData = m_wantChunkData;
                            
                            m_chunkDataStream.Write(m_responseBuffer, index + offset, gotChunkData);
                            index += gotChunkData;

                            CommonProcessChunk();
                            CommonResetChunkHeaders();
                            m_chunkHeader = "";

                            //read next chunk header
                            m_readingChunkHeaders = true;
                        }
                        else
                        {
                            // seems we have less then actually we want from chunk already in the buffer, read all
                            m_chunkDataStream.Write(m_responseBuffer, index + offset, gotChunkData);
                            index += gotChunkData;
                            m_wantChunkData -= gotChunkData;
                            m_readingChunkHeaders = false;
                        }
                    }

                    // An extra exit so a request replaced or stopped by a chunk callback leaves at
                    // once.
                    if (!didBreak)
                    {
                        if (m_abort || index >= length || requestId != currentRequestId)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called once per completed data chunk, while its bytes are in m_chunkDataStream and its
        /// headers are still in the chunk fields, before they are reset.
        /// </summary>
        private void CommonProcessChunk()
        {
            m_chunkCount++;

            // The first chunk is the main document.
            if (m_chunkCount == 1)
            {
                c_UserAgentLoadProgressCallback.Invoke(0.40f, tabNumber, m_isDownload);

                // The chunk's location is used only when the response headers gave none; an https
                // location reports PAGELOAD_OK_SSL.
                if ((m_responseHttpHeaderContentLocation.Length == 0) && (m_chunkContentLocation.Length > 0))
                {
                    m_responseHttpHeaderContentLocation = m_chunkContentLocation;
                }

                if (m_responseHttpHeaderContentLocation.StartsWith("https://"))
                {
                    c_UserAgentLoadResultCallback.Invoke(PAGELOAD_OK_SSL, m_responseHttpHeaderContentLocation, tabNumber);
                }
                else
                {
                    c_UserAgentLoadResultCallback.Invoke(PAGELOAD_OK, m_responseHttpHeaderContentLocation, tabNumber);
                }

                // Only dv, xhtml and dv2xhtml are accepted as documents; any other first chunk
                // fails the load with code 409.
                if (m_chunkContentType == "dv" || m_chunkContentType == "xhtml" || m_chunkContentType == "dv2xhtml")
                {
                    PayloadData.DataMainDocument = m_chunkDataStream.Length;

                    // The comparison is done in lower case, so GZIP also counts.
                    if (m_chunkContentEncoding.ToLower(System.Globalization.CultureInfo.CurrentCulture).Equals("gzip"))
                    {

                        m_chunkDataStream.Position = 0;
                        m_uncompressedStream.SetLength(0);
                        m_uncompressedStream.Position = 0;

                        PayloadSize = m_chunkDataStream.Length;

                        try
                        {
                            // gunzip gets the chunk's compressed and stated uncompressed lengths
                            // and writes into m_uncompressedStream. A failure is reported, and
                            // processing carries on.
                            GZipImpl.gunzip(m_chunkDataStream, m_chunkContentLength, m_chunkGarbeviaContentLength, m_uncompressedStream);
                        }
                        catch (Exception ex)
                        {
                            WebClientClose();
                            CommonProcessRequestFailed("NAV-01: " + ex.Message);
                        }

                        // The document callback fires only for dv2xhtml. The stream is emptied
                        // right after, so GetDocument must be read during that call.
                        if (m_chunkContentType == "dv2xhtml")
                        {
                            c_UserAgentDocumentCallback.Invoke(PAGETYPE_DV2XHTML, true, tabNumber);
                        }

                        m_uncompressedStream.SetLength(0);
                    }
                    else
                    {
                        PayloadSize = m_chunkDataStream.Length;

                        m_chunkDataStream.Position = 0;

                        m_chunkDataStream.CopyTo(m_uncompressedStream);
                        if (m_chunkContentType == "dv2xhtml")
                        {
                            c_UserAgentDocumentCallback.Invoke(PAGETYPE_DV2XHTML, true, tabNumber);
                        }

                        m_uncompressedStream.SetLength(0);
                    }

                    c_UserAgentLoadProgressCallback.Invoke(0.45f, tabNumber, m_isDownload);
                    // The main document's Total-Images header sets the denominator for image
                    // progress.
                    m_totalImages = m_chunkTotalImages;
                }
                else
                {
                    c_UserAgentLoadResultCallback.Invoke(PAGELOAD_FAILED, "409", tabNumber);
                    Stop();
                }

                c_UserAgentLoadProgressCallback.Invoke(0.45f, tabNumber, m_isDownload);
                return;
            }

            // Every later chunk counts toward the image total, whatever its type.
            m_gotImages++;
            {
                float tot = m_totalImages;
                float got = m_gotImages;
                // Maps the image count onto 0.5 to 1.0; for example, 3 of 4 gives 0.75 / 2 + 0.5 =
                // 0.875.
                float progress = got / tot;
                progress /= 2;
                progress += 0.5f;

                // Only png and jpg reach the image callback and the image byte total, and their
                // data is read through GetImageChunk during that call.
                if (m_chunkContentType == "image/png" || m_chunkContentType == "image/jpg")
                {
                    PayloadData.DataImages += m_chunkDataStream.Length;

                    c_UserAgentImageCallback.Invoke(m_chunkGarbeviaImageIndex, m_chunkContentType, m_chunkContentLocation, tabNumber);
                }
                c_UserAgentLoadProgressCallback.Invoke(progress, tabNumber, m_isDownload);
            }
        }

        /// <summary>
        /// Returns every per-chunk field to empty or zero, so values from one chunk cannot carry
        /// into the next; m_chunkHeader is reset separately by the callers.
        /// </summary>
        private void CommonResetChunkHeaders()
        {
            m_chunkContentType = "";
            m_chunkContentLocation = "";
            m_chunkGarbeviaPageId = 0;
            m_chunkTotalImages = 0;
            m_chunkContentEncoding = "";
            m_chunkGarbeviaContentLength = 0;
            m_chunkContentLength = 0;
            m_chunkGarbeviaImageIndex = 0;
            m_chunkGarbeviaImageConvertedToColor = "";
        }

        #endregion

        /// <summary>
        /// Convert a string to URL safe format
        /// Using HttpUtility.UrlEncode(); does not work in here!)
        /// </summary>
        /// <param name="postData"></param>
        /// <returns></returns>
        private string encodePostData(string postData)
        {
            // Percent-escapes six characters, so a.b@c-d becomes a%2eb%40c%2dd. None of the
            // escapes contains any of the six, so the order of replacement does not change the
            // result.
            Dictionary<string, string> toReplace = new Dictionary<string, string>();
            toReplace["+"] = "%2b";
            toReplace["/"] = "%2f";
            toReplace["@"] = "%40";
            toReplace["-"] = "%2d";
            toReplace["."] = "%2e";
            toReplace["_"] = "%5f";
            string ret = postData;
            foreach (KeyValuePair<string, string> kvp in toReplace)
            {
                ret = ret.Replace(kvp.Key, kvp.Value);
            }
            return ret;
        }

        #region Http Constants

        // Buffer size
        private const Int32 BUFFER_SIZE = 8192;

        // User-Agent Strings (Avoid line feeds or 400)
        public const string USER_AGENT_STRING_S40 = "Mozilla/5.0 (compatible; MSIE 9.0; Windows Phone OS 7.5; Trident/5.0; IEMobile/9.0; NOKIA; Lumia 800) NokiaElvelix/1.0";
        public const string USER_AGENT_STRING_MELTEMI = "Mozilla/5.0 (iPhone; U; CPU iPhone OS 4_3_2 like Mac OS X; en-us) AppleWebKit/533.17.9 (KHTML, like Gecko) Version/5.0.2 Mobile/8H7 Safari/6533.18.5";
        #endregion

      
        // Log prefix constant
        private const string LogPrefix = "ProxyWindow - UserAgentProxy: ";
    }
}
