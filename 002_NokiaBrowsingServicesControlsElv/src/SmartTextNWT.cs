using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Text;
using System.Xml.Linq;
using System.Windows.Markup;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Phone.Controls;

using ConnectionManager;
using EasyGZ;

namespace Nokia.Browsing.Services.Controls.Elvelix
{
  /// <summary>
  /// ELVELIX!
  ///
  /// Nokia W@T SmartText
  ///
  /// Uses SmartText package from Nokia W@T server to produce native UI on Pivot,
  /// with the aid of XAML.
  /// </summary>
  public class SmartText : IDisposable
  {
    const string LogPrefix = "NWT - " + "SmartText" + ": ";
    const int BufferSize = 8192; // Using 8KB buffer

    private string searchText;
    private IAsyncResult webClientAsyncResult;
    private HttpWebRequest webClientRequest;

    public delegate void SmartTextEventHandler(object sender, SmartTextEventArgs e);

    public event SmartTextEventHandler Failed;
    public event SmartTextEventHandler ResultTapped;
    public event SmartTextEventHandler Success;

    private ConnectionManager.ConnectionManager connectionManager;

    private FrameworkElement pivotItem;

    #region Public Methods

    /// <summary>
    /// Constructor
    /// </summary>
    public SmartText(ConnectionManager.ConnectionManager cm)
    {
            connectionManager = cm;
    }

    public string DeviceId { get; set; }
    public DnsEndPoint NwtServerSsl { get; set; }
    public DnsEndPoint NwtServerTcp { get; set; }

    /// <summary>
    /// Send request to W@T server
    /// </summary>
    /// <param name="windowId">windowId</param>
    /// <param name="text">search string text</param>
    /// <param name="service">service parameter</param>
    public void Get(int windowId, string text, string service, FrameworkElement element) 
    {
              try
              {
                  // Set before the URL is built, so a failure in the escaping below still reports
                  // the search text.
                  this.searchText = text;
                  string url = "http://" + this.NwtServerTcp.Host;
                  if (this.NwtServerTcp.Port != 80) url += ":" + this.NwtServerTcp.Port;
                  // Uri.EscapeDataString throws on a null DeviceId, text or service, and the catch
                  // turns that into Failed. The culture name goes in unescaped, as in lang=fi-FI.
                  url += "/api/xml/tag/wp.getSmartText/" +
                                  "?userId=" + Uri.EscapeDataString(DeviceId) +
                                  "&text=" + Uri.EscapeDataString(text) +
                                  "&service=" + Uri.EscapeDataString(service) +
                                  "&lang=" + CultureInfo.CurrentCulture.Name;

                  webClientRequest = (HttpWebRequest)WebRequest.Create(url);
                  webClientRequest.AllowReadStreamBuffering = false;

                  WebRequestData data = new WebRequestData();
                  data.webRequest = webClientRequest;
                  data.callback = new AsyncCallback(WebClientResponseCallback);
                  data.location = "SmartText";
                  // Everything the callbacks need travels with the request, because
                  // webClientRequest and searchText are overwritten by the next Get.
                  data.stateData = new RequestState(null, element, new MemoryStream()) { text = text }; // this request's own state
                  data.tabNumber = ConnectionManager.ConnectionManager.SMARTTEXT_REQUEST;
                  data.priority = 5;

                  connectionManager.AddToQueue(data); // add to queue so will serve when possible
              }
              catch (Exception exc)
              {
                  SmartTextEventArgs response = new SmartTextEventArgs();
                  response.Text = this.searchText;

                  if (Failed != null)
                  {
                      Failed(this, response);
                  }
              }
    }

    /// <summary>
    /// Handles response on tap.
    /// </summary>
    private void GestureListener_Tap(object sender, GestureEventArgs e)
    {
            // The args carry no Text, UI or length, so handlers can tell results apart only by
            // sender.
            if(ResultTapped == null) return; // Null Check

            SmartTextEventArgs args = new SmartTextEventArgs();

            // Can't return values anymore in async call, have to call event..
            ResultTapped(sender, args);
    }

    #endregion Public Methods

    #region Private Methods

    // Process Response to UI
    private void ProcessResponse(FrameworkElement contentPanel, MemoryStream dataStream, long contentLength, string text)
    {

        string responseString = string.Empty;
        byte[] contentdata;

        // Parse, base64 and decompression errors land in the outer catch, which reports Text but
        // no ContentLength.
        try
        {
            contentdata = dataStream.ToArray();
            responseString = Encoding.UTF8.GetString(contentdata, 0, contentdata.Length);

            // Create xml from that...
            XDocument doc = XDocument.Parse(responseString);

            // From:
            //<wasp api="0.1.0" state="ok">
            //  <response state="ok">      // NOTE "response" and "XAML"  !!
            //    <XAML>[base64 encoded gzipped bytes here]</XAML>
            //  </response>                
            //</wasp>

            XElement resp = doc.Element("wasp").Element("response");
            // A missing wasp, response or XAML element yields null and throws, ending in Failed.
            XElement respXaml = resp.Element("XAML");
            string respXamlStr = respXaml.Value;

            byte[] gzippedStreamBytes = Convert.FromBase64String(respXamlStr);
            MemoryStream gzippedStream = new MemoryStream(gzippedStreamBytes, 0, gzippedStreamBytes.Length);

            GZipStream gunzipStream = new GZipStream(gzippedStream, CompressionMode.Decompress);
            MemoryStream unzippedStream = new MemoryStream();
            // The whole XAML is decompressed into memory before it is decoded as UTF-8.
            EasyGZ.StreamUtils.CopyStream(gunzipStream, unzippedStream);

            byte[] responseArr = unzippedStream.ToArray();
            string xamlStr = Encoding.UTF8.GetString(responseArr, 0, responseArr.Length);

            // XamlReader and the image and UI objects must be created on the UI thread. That work
            // is therefore dispatched, and this thread blocks until it signals.
            ManualResetEvent waitEvent = new ManualResetEvent(false);

            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    XDocument xdoc = XDocument.Parse(xamlStr);

                    // hold all image name-tag pairs.
                    var itemDictionaryForImages = new Dictionary<string, string>();
                    foreach (XElement imageElement
                      in xdoc.Descendants("{http://schemas.microsoft.com/winfx/2006/xaml/presentation}Image"))
                    {
                        // Each Image must carry both Name and Tag. A missing one throws and fails
                        // the whole result.
                        string key = imageElement.Attribute("Name").Value;
                        string value = imageElement.Attribute("Tag").Value;
                        if (key != null && value != null && key.Length > 0 && value.Length > 0)
                        {
                            // On a duplicate Name, the later Tag wins.
                            itemDictionaryForImages[key] = value;
                        }

                        // The Tag holds base64 image data that is applied as Source after loading,
                        // so it is kept out of the parsed markup.
                        imageElement.Attribute("Tag").Remove();
                    }

                    // Hole all other tags in Stackpanel.Name & StackPanel.Tag pairs
                    // The StackPanels has to be set to be:  Background="Transparent" IsHitTestVisible="True"
                    var itemDictionaryForOtherTags = new Dictionary<string, string>();
                    foreach (XElement stackPanelElement
                      in xdoc.Descendants("{http://schemas.microsoft.com/winfx/2006/xaml/presentation}StackPanel"))
                    {
                        // Unnamed StackPanels are skipped. A named one without a Tag throws.
                        if (stackPanelElement.Attribute("Name") != null)
                        {
                            string key = stackPanelElement.Attribute("Name").Value;
                            string value = stackPanelElement.Attribute("Tag").Value;
                            if (key != null && value != null && key.Length > 0 && value.Length > 0)
                            {
                                itemDictionaryForOtherTags[key] = value;
                            }
                        } 
                    }

                    // Save as xaml again, remove attributes, and deserialize...
                    MemoryStream s = new MemoryStream();

                    xdoc.Save(s);
                    xamlStr = Encoding.UTF8.GetString(s.ToArray(), 0, s.ToArray().Length);
                    // Remove ?xml... tag from string
                    xamlStr = xamlStr.Substring((xamlStr.IndexOf("?>", StringComparison.OrdinalIgnoreCase)) + 2);
                    xamlStr = RemoveAccent(xamlStr);  // NOW, this is important, else support breaks

                    // The markup root must be a ListBox. Every named Image and tagged StackPanel
                    // is looked up in it, and a name it lacks throws below.
                    ListBox lb = XamlReader.Load(xamlStr) as ListBox;

                    // Build custom tagging for images... 

                    // For images, I will give ELVELIX lists of "Name" & "Tag" pairs which are in dictionary as key value... KEY=name,value=tag.
                    // Run through element list, and create images with tags...
                    foreach (KeyValuePair<string, string> pair in itemDictionaryForImages)
                    {
                        BitmapImage img = new BitmapImage();
                        // Invalid base64 in a Tag throws FormatException, and Failed is reported
                        // for the whole result.
                        img.SetSource(new MemoryStream(Convert.FromBase64String(pair.Value)));
                        Image sampleImage = lb.FindName(pair.Key) as Image;
                        sampleImage.Source = img;
                    }

                    // Build gesture listener for attached UI's...
                    foreach (KeyValuePair<string, string> pair in itemDictionaryForOtherTags)
                    {
                        // Taps are wired only if ResultTapped has a subscriber at this moment.
                        // Subscribing later does not make this result tappable.
                        if(this.ResultTapped != null){
                            StackPanel sp = lb.FindName(pair.Key) as StackPanel;
                            GestureListener gl = GestureService.GetGestureListener(sp);
                            gl.Tap += new EventHandler<GestureEventArgs>(this.GestureListener_Tap);
                        }
                    }

                    // Return control...
                    SmartTextEventArgs response = new SmartTextEventArgs();
                    // Equals the bytes actually received when the server sent no Content-Length.
                    response.ContentLength = contentLength;
                    response.Text = text;
                    response.UI = lb;
                    response.ContentPanel = contentPanel;

                    if (this.Success != null)
                    {
                        this.Success(this, response);
                    }
                  }
                  catch (Exception exc)
                  {
                        SmartTextEventArgs response = new SmartTextEventArgs();
                        response.ContentLength = contentLength;

                        if (this.Failed != null)
                        {
                                this.Failed(this, response);
                        }
                  }
                  // Set after both the success and the failure branch, so the waiting thread
                  // resumes once either has run.
                  waitEvent.Set();
            });

            // Wait
            waitEvent.WaitOne();
        }
        catch (Exception exc)
        {
            SmartTextEventArgs response = new SmartTextEventArgs();
            response.Text = text;

            if (this.Failed != null)
            {
                this.Failed(this, response);
            }
        }

    }

    /// <summary>
    /// Remove combining accent characters that cause errors for XAML parsing.
    /// </summary>
    /// <param name="HTML">HTML string to be filtered</param>
    /// <returns>an accent free HTML string</returns>
    private static string RemoveAccent(string HTML)
    {
      string newHTML = "";
      char[] arr = HTML.ToCharArray();
      int val = 0;
      // Only chars whose value is 769 are dropped. Every other char, including other combining
      // marks, passes through unchanged, and empty input gives an empty string.
      foreach (char c in arr)
      {
        val = Convert.ToInt32(c);
        if (val != 769) {
          newHTML += c;
        }
      }
      return newHTML;
    }

    /// <summary>
    /// Begins handling the web response by reading the response
    /// stream into a buffer.
    /// </summary>
    /// <param name="asynchronousResult">An <see cref="T:System.IAsyncResult"/>
    /// that references a pending request for a response.</param>
    private void WebClientResponseCallback(IAsyncResult asynchronousResult)
    {
            // Read before the try so the catch can report this request's text. AsyncState must be
            // the WebRequestData queued in Get.
            RequestState rs = (RequestState)((WebRequestData)asynchronousResult.AsyncState).stateData;
            try
            {
                // The request comes from the state, not from the webClientRequest field, which a
                // later Get may have replaced.
                HttpWebResponse response = (HttpWebResponse)((WebRequestData)asynchronousResult.AsyncState).webRequest.EndGetResponse(asynchronousResult);
                
                connectionManager.Remove(asynchronousResult);

                HttpStatusCode statusCode = response.StatusCode;
                if (statusCode == HttpStatusCode.OK)
                {
                    string strContentLength = response.Headers["Content-Length"];
                    // Without a Content-Length the data ends with the stream
                    rs.contentLength = strContentLength != null ? Convert.ToInt64(strContentLength) : long.MaxValue;

                    // Pass the stream to the converter state
                    rs.responseStream = response.GetResponseStream();
                    // Each request reads into its own buffer, so overlapping requests don't mix
                    // their bytes.
                    rs.responseStream.BeginRead(rs.buffer, 0, BufferSize, new AsyncCallback(WebClientResponseDataCallback), rs);
                }
                else
                {
                    // Routes any non-OK status into the catch so Failed reports this request's
                    // text.
                    throw new WebException(response.StatusDescription); // no result to show
                }
            }
            catch (Exception exc)
            {
                connectionManager.Remove(asynchronousResult); // frees the request's slot when it failed
                SmartTextEventArgs response = new SmartTextEventArgs();
                response.Text = rs.text;

                if (this.Failed != null)
                {
                    this.Failed(this, response);
                }
            }
    }

    /// <summary>
    /// Handles reading the web response stream.
    /// </summary>
    /// <param name="asynchronousResult">An <see cref="T:System.IAsyncResult"/>
    /// that references a pending request for a response.</param>
    private void WebClientResponseDataCallback(IAsyncResult asynchronousResult)
    {
            RequestState rs = (RequestState)asynchronousResult.AsyncState;
            try
            {
                Stream stream = rs.responseStream;

                FrameworkElement element = rs.element;

                MemoryStream data = rs.data;
                int read = stream.EndRead(asynchronousResult);

                // Write the bytes to the data stream - need this to save content. NOTE: max stream length is 2GB anyway..
                data.Write(rs.buffer, 0, read);

                if (read == 0 && rs.contentLength == long.MaxValue) // The stream has ended, and with it the data
                    rs.contentLength = data.Length;

                // Read the next block if we have more to read, otherwise convert the response
                if (data.Length >= rs.contentLength)
                {
                    // ProcessResponse blocks this callback until its UI-thread part has run.
                    this.ProcessResponse(element, data, rs.contentLength, rs.text);
                }
                else if (read == 0) // The stream ended before Content-Length was reached
                {
                    // Thrown into the catch below, which raises Failed with the request's text.
                    throw new EndOfStreamException();
                }
                else
                {
                    // Pass the stream and buffer to the converter state
                    rs.responseStream.BeginRead(rs.buffer, 0, BufferSize, new AsyncCallback(WebClientResponseDataCallback), rs);
                }
            }
            catch (Exception exc)
            {
                SmartTextEventArgs response = new SmartTextEventArgs();
                response.Text = rs.text;

                if (this.Failed != null)
                {
                    this.Failed(this, response);
                }
            }
    }

    /// <summary>
    /// SmartText owns no disposable fields. Each request's streams live in its RequestState.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A HTTP request state. Used to keep information between async split calls.
    /// </summary>
    private class RequestState
    {
        public Stream responseStream;
        public FrameworkElement element;
        public MemoryStream data;
        public readonly byte[] buffer = new byte[BufferSize]; // each request reads into its own buffer
        /// <summary>
        /// long.MaxValue means no Content-Length was sent. At the end of the stream it is replaced
        /// by the number of bytes received.
        /// </summary>
        public long contentLength;
        public string text;

        public RequestState(Stream s, FrameworkElement e, MemoryStream d)
        {
            this.responseStream = s;
            this.element = e;
            this.data = d;
        }

        protected virtual void Dispose(bool disposing)
        {
          if (disposing)
          {
            this.data.Close();
            this.responseStream.Close();
          }
        }

        public void Dispose()
        {
          this.Dispose(true);
          GC.SuppressFinalize(this);
        }
    }

    #endregion Private Methods
  }

  /// <summary>
  /// SmartText can return result via EventHandler with the result. 
  /// Use asynchronous ResultTapped with parameter string to determine hanlding of event if necessity
  /// </summary>
  public class SmartTextEventArgs : EventArgs
  {
    // Returned at success
      public UIElement UI { get; set; }

    // Returned at failure
      public string Text { get; set; } // original search string if we needed to search through google etc.
      public long ContentLength { get; set; } // if no result from W@T, what was the stream length? this could be undefined ...

      public FrameworkElement ContentPanel { get; set; } // Picture container, returned for later size checking..
  }

}
