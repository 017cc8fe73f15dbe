/*
 * Fetches magazine data for one site URL from a server over HTTP and reports the outcome through
 * the FeedsRetrieved or FeedNotRetrieved events. Requests are not sent directly: they are queued
 * on a shared ConnectionManager, which later calls back here. NwtServerTcp and DeviceId must be
 * set before any request is started. TryRetrieveFeeds asks for the content itself, and
 * CheckFeedsExist only asks whether processed items exist. Retrieved content is read in chunks
 * into a MemoryStream until the expected length is reached. It is then parsed as outer XML
 * carrying base64 gzip data, which holds an inner channel document of feed items.
 */
using System;
using System.IO;
using System.Net;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Xml;
using EasyGZ;
using System.Xml.Linq;
using System.Globalization;
using ConnectionManager;

namespace Nokia.Browsing.Services.Controls.Elvelix
{
    /// <summary>
    /// ContentLength is the response length on success and 0 on ordinary failure. It is -1 when
    /// CheckFeedsExist finds a channel whose first attribute is not an http address.
    /// </summary>
    public class MagazineEventArgs : EventArgs
    {
        public long ContentLength { get; set; }
        public RssFeed Feed { get; set; }
    }

    /// <summary>
    /// Each instance is bound to one url/number pair, and all request state lives in its fields, so
    /// one instance handles one retrieval at a time.
    /// </summary>
    public class MagazineNetworkTransport
    {
        private const int BUFFER_SIZE = 8192;
        public const int RETRIEVE_FEED = 1; // number of feeds asked for when a site is added to the magazine
        private const string LogPrefix = "NWT - MagazineNetworkTransport: ";

        public delegate void MagazineEventHandler(object sender, MagazineEventArgs e);
        public event MagazineEventHandler FeedsRetrieved;
        public event MagazineEventHandler FeedNotRetrieved;

        public DnsEndPoint NwtServerTcp { get; set; }
        /// <summary>
        /// Sent as the userId query parameter in both request kinds.
        /// </summary>
        public string DeviceId;

        /// <summary>
        /// Holds the most recently queued request; both response callbacks call EndGetResponse on
        /// this field, and Abort stops it.
        /// </summary>
        private HttpWebRequest httpRequest = null;
        private byte[] responseBuffer = new byte[BUFFER_SIZE];
        /// <summary>
        /// Accumulates response bytes across successive read callbacks; ProcessResponse parses its
        /// whole content.
        /// </summary>
        private MemoryStream data = new MemoryStream();
        /// <summary>
        /// Expected byte count from the Content-Length header, or long.MaxValue until the stream
        /// ends when the header is absent.
        /// </summary>
        private long contentLength = 0L;
        private string url;
        private int number;
        /// <summary>
        /// Set only by Abort; the failure paths check it so a user-stopped request does not raise
        /// FeedNotRetrieved.
        /// </summary>
        private bool abortedByUser = false;
        ConnectionManager.ConnectionManager connectionManager;

        public MagazineNetworkTransport(string url, int number, ConnectionManager.ConnectionManager cm)
        {
            this.url = url;
            this.number = number;
            connectionManager = cm;
        }

        public void TryRetrieveFeeds()
        {

            // The URL carries the host, port, userId, escaped site url, number, current culture
            // name, and a reqid taken from the current ticks, so two calls a moment apart produce
            // different URLs.
            httpRequest = (HttpWebRequest)WebRequest.Create(
                new Uri("http://" + NwtServerTcp.Host + ":" + NwtServerTcp.Port +
                "/api/xml/tag/wp.loadMagazine?userId=" + DeviceId + "&url=" + Uri.EscapeDataString(url) + "&number=" + number +
                "&lang=" + CultureInfo.CurrentCulture.Name + "&reqid=" + DateTime.Now.Ticks.ToString()));
            // The ConnectionManager later invokes WebClientResponseCallback with an IAsyncResult,
            // which each callback hands back to Remove.
            connectionManager.AddToQueue(new
                WebRequestData
            {
                webRequest = httpRequest,
                callback = WebClientResponseCallback,
                tabNumber = ConnectionManager.ConnectionManager.MAGAZINE_FETCH_REQUEST,
                location = "RetrieveMagazineFeeds",
                priority = 7
            });
        }

        public void CheckFeedsExist()
        {
            // The query request sends only userId and the escaped site url, without number, lang
            // or reqid.
            httpRequest = (HttpWebRequest)WebRequest.Create(
                new Uri("http://" + NwtServerTcp.Host + ":" + NwtServerTcp.Port +
                "/api/xml/tag/wp.queryMagazine?userId=" + DeviceId + "&url=" + Uri.EscapeDataString(url)));
            connectionManager.AddToQueue(new
                WebRequestData
            {
                webRequest = httpRequest,
                callback = CheckFeedsExistCallback,
                tabNumber = ConnectionManager.ConnectionManager.MAGAZINE_FETCH_REQUEST,
                location = "CheckFeedsExist",
                priority = 7
            });
        }

        public void TryRetrievePreloadedFeeds()
        {
            // Blocks the calling thread for 5000 ms before queuing the same request that
            // TryRetrieveFeeds builds.
            Thread.Sleep(5000);
            TryRetrieveFeeds();
        }

        public void Abort()
        {
            // With no request queued there is nothing to stop, and abortedByUser stays false.
            if (httpRequest != null)
            {
                // Set before Stop so that the failure callbacks triggered by the stop already see
                // it and stay silent.
                abortedByUser = true;
                connectionManager.Stop(httpRequest);
            }
        }

        /// <summary>
        /// Reads the whole response as a string and scans its elements. A result element with inner
        /// XML "401" raises FeedNotRetrieved, and a channel element raises one of the two events
        /// according to its first attribute.
        /// </summary>
        private void CheckFeedsExistCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                // HttpWebRequest reports error statuses as a WebException from EndGetResponse, so
                // those reach the catch block rather than the switch.
                HttpWebResponse webResponse = (HttpWebResponse)httpRequest.EndGetResponse(asynchronousResult);
                // Frees the request's slot in the queue once the response is in hand; the catch
                // block does the same on failure.
                connectionManager.Remove(asynchronousResult);
                switch (webResponse.StatusCode)
                {
                    case HttpStatusCode.OK:
                        using (StreamReader reader = new StreamReader(webResponse.GetResponseStream()))
                        {
                            string data = reader.ReadToEnd();
                            using (XmlReader xmlReader = XmlReader.Create(
                                new StringReader(data)))
                            {
                                while (xmlReader.Read())
                                {
                                    if (xmlReader.NodeType == XmlNodeType.Element)
                                    {
                                        // ReadInnerXml is only called for result elements and
                                        // moves the reader past that element, so a result with any
                                        // other value is consumed and scanning goes on.
                                        if (xmlReader.Name.Equals("result") && xmlReader.ReadInnerXml() == "401") // The feed does not have processed items
                                        {
                                            MagazineEventArgs noFeedsE = new MagazineEventArgs();
                                            noFeedsE.ContentLength = 0L;
                                            noFeedsE.Feed = new RssFeed() { url = url, items = null };
                                            FeedNotRetrieved(this, noFeedsE);
                                            // Leaves the read loop, so a response raises at most
                                            // one event from this scan.
                                            break;
                                        }
                                        if (xmlReader.Name.Equals("channel"))
                                        {
                                            MagazineEventArgs feedAlreadyProcessedE = new MagazineEventArgs();
                                            feedAlreadyProcessedE.ContentLength = 0L;

                                            string feedUrl = xmlReader.GetAttribute(0);
                                            if (string.IsNullOrWhiteSpace(feedUrl) || !(feedUrl.StartsWith("http")))
                                            {
                                                feedAlreadyProcessedE.Feed = new RssFeed() { title = url, url = feedUrl };
                                                feedAlreadyProcessedE.ContentLength = -1;//We know this is not rss feed, so set a flag to differentiate from proper rss feed
                                                FeedNotRetrieved(this, feedAlreadyProcessedE);
                                            }
                                            else
                                            {
                                                // Builds a single item whose link is the channel
                                                // URL, which is also stored as rssUrl; ContentLength
                                                // stays 0.
                                                RssFeedItem[] thisFeedsItems = new RssFeedItem[1];
                                                thisFeedsItems[0] = new RssFeedItem();
                                                thisFeedsItems[0].link = feedUrl;
                                                feedAlreadyProcessedE.Feed = new RssFeed() { url = url, rssUrl = feedUrl, items = thisFeedsItems };
                                                FeedsRetrieved(this, feedAlreadyProcessedE);
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // An OK response containing neither a qualifying result nor a channel
                        // element raises no event.
                        break;
                }
            }
            catch (Exception)
            {
                connectionManager.Remove(asynchronousResult); // frees the request's slot when it failed
                try
                {
                    // The request is aborted by user if FeedNotRetrieved has been deactivated, so don't report error
                    if (FeedNotRetrieved != null)
                    {
                        MagazineEventArgs feedFailE = new MagazineEventArgs();
                        feedFailE.ContentLength = 0L;
                        feedFailE.Feed = new RssFeed() { url = url, items = null };
                        // Failures after a user abort are swallowed here as well.
                        if (!abortedByUser)
                            FeedNotRetrieved(this, feedFailE);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// On an OK response, records the expected length and starts the chunked read chain; other
        /// statuses that reach the switch start nothing.
        /// </summary>
        private void WebClientResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebResponse webResponse = (HttpWebResponse)httpRequest.EndGetResponse(asynchronousResult);
                connectionManager.Remove(asynchronousResult);
                switch (webResponse.StatusCode)
                {
                    case HttpStatusCode.OK: // new data available
                        // For example, a header of "20000" makes contentLength 20000, which the
                        // data callback reaches after reads of 8192, 8192 and 3616 bytes.
                        string cLength = webResponse.Headers["Content-Length"];
                        // Without a Content-Length the data ends with the stream
                        contentLength = cLength != null ? Convert.ToInt64(cLength) : long.MaxValue;

                        Stream respStream = webResponse.GetResponseStream();
                        // The stream is passed as the async state so each data callback can
                        // continue reading from it.
                        respStream.BeginRead(responseBuffer, 0, BUFFER_SIZE, this.WebClientResponseDataCallback, respStream);

                        break;
                }
            }
            catch (Exception)
            {
                connectionManager.Remove(asynchronousResult); // frees the request's slot when it failed
                try
                {
                    // The request is aborted by user if FeedNotRetrieved has been deactivated, so don't report error
                    if (FeedNotRetrieved != null)
                    {
                        MagazineEventArgs feedFailE = new MagazineEventArgs();
                        feedFailE.ContentLength = 0L;
                        feedFailE.Feed = new RssFeed() { url = url, items = null };
                        if (!abortedByUser)
                            FeedNotRetrieved(this, feedFailE);
                    }
                }
                catch { }
            }

        }

        //
        // WebClient Response Data callback
        //
        private void WebClientResponseDataCallback(IAsyncResult asyncResult)
        {
            // Each completed read appends to data and either finishes, fails or schedules the next
            // read. Without a Content-Length, reads of 8192, 5000 and then 0 bytes set
            // contentLength to 13192, which equals data.Length, so processing starts.
            try
            {
                Stream respStream = (Stream)asyncResult.AsyncState;
                int bytes = respStream.EndRead(asyncResult);

                data.Write(responseBuffer, 0, bytes); // Write to memory stream

                if (bytes == 0 && contentLength == long.MaxValue) // The stream has ended, and with it the data
                    contentLength = data.Length;

                if (data.Length >= contentLength) // No more data available, process it
                {
                    // ProcessResponse runs on this callback thread; any exception it throws while
                    // parsing lands in the catch below and is reported as FeedNotRetrieved.
                    ProcessResponse(contentLength);
                }
                else if (bytes == 0) // The stream ended before Content-Length was reached
                {
                    // Thrown so that a short stream takes the same failure path as a read error.
                    throw new EndOfStreamException();
                }
                else // start reading again
                {
                    // Each read schedules the next one; the chain ends only on completion or on an
                    // exception.
                    respStream.BeginRead(responseBuffer, 0, BUFFER_SIZE, this.WebClientResponseDataCallback, respStream);
                }
            }
            catch (Exception)
            {
                // Handle a timeout on retrieving the magazine
                if (FeedNotRetrieved != null)
                {
                    MagazineEventArgs feedFailE = new MagazineEventArgs();
                    feedFailE.ContentLength = 0L;
                    feedFailE.Feed = new RssFeed() { url = url, items = null };
                    if (!abortedByUser)
                        FeedNotRetrieved(this, feedFailE);
                }
            }
        }

        //
        // Process the raw feed response and build RssFeed objects out of it
        //
        private void ProcessResponse(long conLen)
        {
            // Turns the buffered bytes into an RssFeed, then raises FeedsRetrieved if at least one
            // titled item was found and FeedNotRetrieved otherwise.
            RssFeed newFeed = new RssFeed();
            newFeed.url = url;

            byte[] dataArray = data.ToArray();
            // The outer document must contain wasp/response/xml, whose text is the base64 payload;
            // a missing element throws, and the data callback catches it.
            XDocument masterDoc = XDocument.Parse(System.Text.Encoding.UTF8.GetString(dataArray, 0, dataArray.Length));

            XElement bXml = masterDoc.Element("wasp").Element("response").Element("xml");

            // Copy the length of the overall feed
            newFeed.contentLength = conLen;

            // Convert string to byte array
            byte[] gZipBuffer = System.Convert.FromBase64String(bXml.Value);
            // Create the stream to decompress data from
            GZipStream uncompressStream = new GZipStream(new MemoryStream(gZipBuffer, 0, gZipBuffer.Length), CompressionMode.Decompress);
            // Copy decompressed data into this array
            MemoryStream msDecompressStream = new MemoryStream();
            StreamUtils.CopyStream(uncompressStream, msDecompressStream);
            byte[] dataArrayInner = msDecompressStream.ToArray();
            // Parse the data to get the XML model

            XDocument innerDoc = XDocument.Parse(System.Text.Encoding.UTF8.GetString(dataArrayInner, 0, dataArrayInner.Length));
            newFeed.url = url;
            // The inner root must be a channel element with title and url attributes.
            newFeed.title = innerDoc.Element("channel").Attribute("title").Value;
            newFeed.rssUrl = innerDoc.Element("channel").Attribute("url").Value;

            // Create a new list for feed items
            System.Collections.Generic.List<RssFeedItem> newItems = new System.Collections.Generic.List<RssFeedItem>();
            // Build RssFeedItems

            foreach (XElement item in innerDoc.Descendants("feed"))
            {
                // Feed entries with an empty title are skipped; the title, summary and link
                // elements are all read without a null check.
                if (!string.IsNullOrEmpty(item.Element("title").Value))
                {
                    RssFeedItem newItem = new RssFeedItem();
                    newItem.title = item.Element("title").Value;
                    newItem.summary = item.Element("summary").Value;
                    newItem.link = item.Element("link").Value;
                    newItem.image = null;
                    // If the image element has a url attribute, its value goes to imageSrc;
                    // otherwise the element's text goes to image.
                    if (item.Element("image") != null)
                    {
                        if (item.Element("image").Attribute("url") != null)
                        {
                            newItem.imageSrc = item.Element("image").Attribute("url").Value;
                        }
                        else
                        {
                            newItem.image = item.Element("image").Value;
                        }
                    }

                    newItems.Add(newItem);
                }
            }
            // A response with no usable items is reported as a failure with ContentLength 0, even
            // though it arrived complete.
            if (newItems.Count != 0)
            {
                newFeed.items = newItems.ToArray();
                if (FeedsRetrieved != null)
                {
                    MagazineEventArgs feedRetrievedE = new MagazineEventArgs();
                    feedRetrievedE.ContentLength = conLen;
                    feedRetrievedE.Feed = newFeed;
                    FeedsRetrieved(this, feedRetrievedE);
                }
            }
            else
            {
                if (FeedNotRetrieved != null)
                {
                    MagazineEventArgs noFeedsE = new MagazineEventArgs();
                    noFeedsE.ContentLength = 0L;
                    noFeedsE.Feed = new RssFeed() { url = url, items = null };
                    FeedNotRetrieved(this, noFeedsE);
                }
            }
        }
    }
}
