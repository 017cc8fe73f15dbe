using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Text;
using ConnectionManager;
using Newtonsoft.Json;

namespace Nokia.Browsing.Services.Controls.Elvelix.Nwt
{
    //
    // Holds the blacklisted URLs downloaded from NWT and provides
    // methods for interacting with them. 
    // The list of URLs is automatically synchronized with the NWT server.
    //
    public class BWList
    {
        private const int BUFFER_SIZE = 8192;
        private List<Regex> curList = new List<Regex>(); // The current list of blacklisted URLs
        private string listId; // The id of the list
        /// <summary>
        /// Used as X-Last-Modified until a list file or a server reply supplies a value.
        /// </summary>
        private string lastModified = "Mon, 01 Oct 2012 00:00:00 GMT"; // The last modified date of the list
        /// <summary>
        /// 86400 s is 24 h. It is replaced by the second line of the file or by the first element
        /// of the server list.
        /// </summary>
        private long checkInterval = 86400L; // (Seconds) The time interval since last modification time before updating the list
        /// <summary>
        /// Starts at 0, so with no file the elapsed time is huge and the first LoadList syncs
        /// immediately.
        /// </summary>
        private long lastWriteTime; // (Ticks) The last write time of the list file.
        public DnsEndPoint NwtServerTcp { get; set; }
        
        private HttpWebRequest httpRequest = null;
        
        private MemoryStream data = new MemoryStream();
        private byte[] responseBuffer = new byte[BUFFER_SIZE];
        private ConnectionManager.ConnectionManager connectionManager;
        private long contentLength = 0L;
        /// <summary>
        /// Set while a server request is outstanding. Every outcome clears it, and while it is set
        /// CheckItem answers LIST_SYNC_INPROGRESS.
        /// </summary>
        private bool syncInProgress = false;

        public BWList(string listId)
        {
            this.listId = listId;
        }

        public enum CheckItemResult
        {
            LIST_NOT_LOADED,
            LIST_SYNC_INPROGRESS,
            LIST_ITEM_FOUND,
            LIST_ITEM_NOT_FOUND,
            /// <summary>
            /// Alias with the same value as LIST_ITEM_FOUND.
            /// </summary>
            Blacklisted = LIST_ITEM_FOUND
        }

        //
        // Tries to load the list either from file or from the server.
        // The loading of list from server is asynchronous operation and will be done in the background.
        // LoadList() can be called at anytime. If there is list update already in progress it will do nothing.
        //
        public void LoadList(ConnectionManager.ConnectionManager cm)
        {
            lock (this)
            {
                connectionManager = cm; // need to store because it's needed when webclient completes
                if (syncInProgress)
                    return; // Sync in progress

                using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!isf.DirectoryExists("bwlists"))
                        isf.CreateDirectory("bwlists"); // Create directory for BW lists

                    StreamReader reader = null;

                    //
                    // Read from file if it exists
                    //
                    if (isf.FileExists("bwlists/" + listId))
                    {
                        reader = new StreamReader(isf.OpenFile("bwlists/" + listId, FileMode.Open, FileAccess.Read));
                        // Parse the data
                        // First line is the last modified timestamp
                        lastModified = reader.ReadLine();
                        // Second line is the check interval between updates
                        checkInterval = long.Parse(reader.ReadLine());

                        // The interval is measured from the file's last write; the NotModified
                        // path rewrites the file to restart it.
                        lastWriteTime = isf.GetLastWriteTime("bwlists/" + listId).UtcTicks;
                    }

                    // Parse the list file, unless the list is in memory already; it is in use until the server has answered
                    if (reader != null && curList.Count == 0)
                    {
                        lock (curList)
                        {
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // An invalid pattern makes the Regex constructor throw an
                                // ArgumentException.
                                curList.Add(new Regex(line));
                            }
                        }
                    }

                    // Check if the list needs to be updated by checking the last modified time
                    long elapsed = (long)(DateTimeOffset.UtcNow.Subtract(new DateTimeOffset(lastWriteTime, TimeSpan.Zero)).TotalMilliseconds);
                    if (elapsed >= checkInterval * 1000)
                    {
                        // Set before queuing, so a concurrent LoadList returns early and CheckItem
                        // stops reading the list.
                        syncInProgress = true;
                        data.SetLength(0L); // drops what a failed sync left

                        string requestUrl = "http://" + NwtServerTcp.Host + ":" + NwtServerTcp.Port + "/api/json/getBWList?listId=" + listId;
                        httpRequest = (HttpWebRequest)WebRequest.Create(
                    new Uri(requestUrl));
                        // The server's reply decides the outcome: 304 keeps the current list and
                        // 200 replaces it.
                        httpRequest.Headers["X-Last-Modified"] = lastModified.ToString();
                        connectionManager.AddToQueue(new
                            WebRequestData
                        {
                            webRequest = httpRequest,
                            callback = WebClientResponseCallback,
                            location = "Blacklist",
                            tabNumber = ConnectionManager.ConnectionManager.BLACKLIST_REQUEST,
                            priority = 1
                        });
                    }
                    else
                    {
                        // First sleep until next check time
                        (new Thread(SleepTillCheckTime)).Start();
                    }

                    // Close file
                    if (reader != null)
                        reader.Close();
                }
            }
        }

        //
        // Checks an item whether it's present in the list or not.
        //
        public CheckItemResult CheckItem(string record)
        {
            if (syncInProgress)
                return CheckItemResult.LIST_SYNC_INPROGRESS;
            else if (curList.Count == 0)
                return CheckItemResult.LIST_NOT_LOADED;

            lock (curList)
            {
                foreach (Regex recordRegex in curList)
                {
                    if (recordRegex.IsMatch(record))
                        return CheckItemResult.LIST_ITEM_FOUND;
                }
            }

            return CheckItemResult.LIST_ITEM_NOT_FOUND;
        }

        //
        // WebClient response callback
        //
        private void WebClientResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebResponse webResponse = (HttpWebResponse)httpRequest.EndGetResponse(asynchronousResult);
                connectionManager.Remove(asynchronousResult);
                switch (webResponse.StatusCode)
                {
                    case HttpStatusCode.OK: // new data available
                        string cLength = webResponse.Headers["Content-Length"];
                        // Without a Content-Length the data ends with the stream
                        contentLength = cLength != null ? Convert.ToInt64(cLength) : long.MaxValue;
                        // get last modified header
                        lastModified = webResponse.Headers["Last-Modified"];

                        Stream respStream = webResponse.GetResponseStream();
                        respStream.BeginRead(responseBuffer, 0, BUFFER_SIZE, this.WebClientResponseDataCallback, respStream);

                        break;
                    case HttpStatusCode.NotModified: // No new data available, update file with changed modified time and refresh list
                        using (IsolatedStorageFile isf =
                            IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            // Truncate requires the file to exist. Without it this throws, and the
                            // catch retries after the interval.
                            using (StreamWriter writer = new StreamWriter(isf.OpenFile("bwlists/" + listId, FileMode.Truncate, FileAccess.Write)))
                            {
                                // Write the new last modified date
                                writer.WriteLine(lastModified);
                                // Write the new check interval
                                writer.WriteLine(checkInterval);
                                // Copy the rest of blacklisted URLs from memory into the newly created cache
                                foreach (Regex regex in curList)
                                {
                                    writer.WriteLine(regex.ToString());
                                }

                                writer.Close();

                                // Restarts the interval from this rewrite.
                                lastWriteTime = isf.GetLastWriteTime("bwlists/" + listId).UtcTicks;
                            }
                        }
                        syncInProgress = false;
                        // Sleep until next check time
                        (new Thread(SleepTillCheckTime)).Start();
                        break;
                }
            }
            catch (Exception)
            {
                connectionManager.Remove(asynchronousResult); // frees the request's slot when it failed
                syncInProgress = false;
                // Check again after the check interval
                lastWriteTime = DateTimeOffset.UtcNow.UtcTicks;
                (new Thread(SleepTillCheckTime)).Start();
            }
        }

        //
        // WebClient Response Data callback
        //
        private void WebClientResponseDataCallback(IAsyncResult asyncResult)
        {
            try
            {
                Stream respStream = (Stream)asyncResult.AsyncState;
                int bytes = respStream.EndRead(asyncResult);

                data.Write(responseBuffer, 0, bytes); // Write to memory stream

                if (bytes == 0 && contentLength == long.MaxValue) // The stream has ended, and with it the data
                    contentLength = data.Length;

                if (data.Length >= contentLength) // No more data available, process it
                {
                    ProcessResponse(contentLength);
                }
                else if (bytes == 0) // The stream ended before Content-Length was reached
                {
                    throw new EndOfStreamException();
                }
                else // start reading again
                {
                    respStream.BeginRead(responseBuffer, 0, BUFFER_SIZE, this.WebClientResponseDataCallback, respStream);
                }
            }
            catch (Exception)
            {
                // A failure before ProcessResponse leaves curList as it was.
                syncInProgress = false;
                // Check again after the check interval
                lastWriteTime = DateTimeOffset.UtcNow.UtcTicks;
                (new Thread(SleepTillCheckTime)).Start();
            }
        }

        //
        // Process the JSON response from server
        //
        private void ProcessResponse(long clen)
        {
            byte[] dataArray = data.ToArray();
            List<string> deserializedList = JsonConvert.
                DeserializeObject<List<string>>(Encoding.UTF8.GetString(dataArray, 0, dataArray.Length));

            //
            // Write the new list to a file and update memory
            //
            lock (curList)
                curList.Clear();
            // Empties the buffer so the next sync starts from zero bytes.
            data.SetLength(0L);
            data.Seek(0L, System.IO.SeekOrigin.Begin);
            using (IsolatedStorageFile isf =
                IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Create overwrites any existing file.
                using (StreamWriter writer = new StreamWriter(isf.OpenFile("bwlists/" + listId, FileMode.Create, FileAccess.Write)))
                {
                    // First write the timestamp
                    writer.WriteLine(lastModified);
                    // Write the check interval
                    writer.WriteLine(deserializedList[0]);
                    checkInterval = long.Parse(deserializedList[0]);
                    // Write the URL list
                    for (int i = 1; i < deserializedList.Count; ++i)
                    {
                        writer.WriteLine(deserializedList[i]);
                        lock (curList)
                            curList.Add(new Regex(deserializedList[i]));
                    }

                    writer.Close();

                    lastWriteTime = isf.GetLastWriteTime("bwlists/" + listId).UtcTicks;
                }
            }
            syncInProgress = false;
            // Sleep until next check time
            (new Thread(SleepTillCheckTime)).Start();
        }

        //
        // Sleeps until the check interval time has been reached
        //
        private void SleepTillCheckTime()
        {
            // Example: with an interval of 86400 s and the file written 1 h ago, this sleeps
            // 86,400,000 − 3,600,000 = 82,800,000 ms (23 h). Intervals above 2,147,483 s overflow
            // the int cast.
            Thread.Sleep((int)(checkInterval * 1000 - DateTimeOffset.UtcNow.Subtract(new DateTimeOffset(lastWriteTime, TimeSpan.Zero)).TotalMilliseconds));
            LoadList(connectionManager);
        }
    }
}
