using System;
using System.Globalization;
using System.IO;
using System.Net;

using ConnectionManager;

namespace Nokia.Browsing.Services.Controls.Elvelix.Nwt
{
  /// <summary>
  ///  Network client library for downloading the server StartPage package
  /// </summary>
  public class StartPageManager : IDisposable
  {

    const string LogPrefix = "NWT - " + "StartPageManager" + ": ";
    const int BufferSize = 8192; // Using 8KB buffer

    /// <summary>
    /// Shared by every read of the current download. Each BeginRead fills it from offset 0, and the
    /// callback copies it out before the next read starts.
    /// </summary>
    private readonly byte[] responseBuffer;
    private int contentLength;
    private MemoryStream data;

    public delegate void StartPageManagerEventHandler(object sender, StartPageManagerEventArgs e);

    public event StartPageManagerEventHandler Failed;
    public event StartPageManagerEventHandler Success;

    private HttpWebRequest webClientRequest;
    private ConnectionManager.ConnectionManager connectionManager;

    #region Public Methods

    /// <summary>
    /// Constructor
    /// </summary>
    public StartPageManager(ConnectionManager.ConnectionManager cm)
    {
            connectionManager = cm;
            data = new MemoryStream();
            responseBuffer = new byte[BufferSize];
    }

    public string DeviceId { get; set; }
    public DnsEndPoint NwtServerSsl { get; set; }
    public DnsEndPoint NwtServerTcp { get; set; }


    /// <summary>
    /// Obtains server startpage package
    /// </summary>
    public void GetStartPagePackage()
    {
            try
            {
                // A null NwtServerTcp throws here, so Failed is raised on this call rather than
                // from the callbacks.
                string url = "http://" + this.NwtServerTcp.Host;
                if (this.NwtServerTcp.Port != 80) url += ":" + this.NwtServerTcp.Port;
                url += "/startpage/wp" +
                    "?region=" + CultureInfo.CurrentCulture.Name;

                webClientRequest = (HttpWebRequest)WebRequest.Create(url);
                // The response callback then fires once the headers arrive, and the body is read
                // in BufferSize chunks by WebClientResponseDataCallback.
                webClientRequest.AllowReadStreamBuffering = false;

                WebRequestData requestData = new WebRequestData();
                requestData.webRequest = webClientRequest;
                requestData.callback = new AsyncCallback(WebClientResponseCallback);
                requestData.location = "Startpage";
                requestData.priority = 2;

                connectionManager.AddToQueue(requestData); // add to queue so will serve when possible

                // The read callbacks append to whatever stream this field holds, so each download
                // starts from an empty buffer.
                this.data = new MemoryStream(); // this for results...

            }
            catch (Exception exc)
            {
                StartPageManagerEventArgs response = new StartPageManagerEventArgs();

                if (Failed != null)
                {
                    Failed(this, response);
                }
            }
    }

    #endregion Public Methods

    #region Private Methods

    private void ProcessResponse()
    {

        try
        {
            byte[] packageData = data.ToArray();

            StartPageManagerEventArgs response = new StartPageManagerEventArgs();
            response.StartPagePackageData = packageData;

            if (Success != null)
            {
                Success(this, response);
            }
        }
        catch (Exception exc)
        {
            StartPageManagerEventArgs response = new StartPageManagerEventArgs();

            if (Failed != null)
            {
                Failed(this, response);
            }
        }
    }

    /// <summary>
    /// Begins handling the web response by reading the response
    /// stream into a buffer.
    /// </summary>
    /// <param name="asynchronousResult">An <see cref="T:System.IAsyncResult"/>
    /// that references a pending request for a response.</param>
    private void WebClientResponseCallback(IAsyncResult asynchronousResult)
    {
        try
        {
                HttpWebResponse response = (HttpWebResponse)webClientRequest.EndGetResponse(asynchronousResult);

                connectionManager.Remove(asynchronousResult);

                HttpStatusCode statusCode = response.StatusCode;
                if (statusCode == HttpStatusCode.OK)
                {
                    // A value that isn't a number, or that exceeds int.MaxValue, makes
                    // Convert.ToInt32 throw, and the catch below raises Failed.
                    string strContentLength = response.Headers["Content-Length"];
                    // Without a Content-Length the data ends with the stream
                    this.contentLength = strContentLength != null ? Convert.ToInt32(strContentLength) : int.MaxValue;

                    Stream stream = response.GetResponseStream();
                    // The stream travels as the async state so the data callback can end the read
                    // and close it.
                    stream.BeginRead(this.responseBuffer, 0, BufferSize, new AsyncCallback(WebClientResponseDataCallback), stream);
                }
        }
        catch (Exception exc)
        {
            connectionManager.Remove(asynchronousResult); // frees the request's slot when it failed
            StartPageManagerEventArgs response = new StartPageManagerEventArgs();
            if (Failed != null)
            {
                Failed(this, response);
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
        try
        {
            Stream stream = (Stream)asynchronousResult.AsyncState;
            // Write the bytes to the data stream
            int read = stream.EndRead(asynchronousResult);
            // Writing first keeps data.Length current for the tests below. A zero-byte read
            // appends nothing.
            this.data.Write(this.responseBuffer, 0, read);

            if (read == 0 && this.contentLength == int.MaxValue) // The stream has ended, and with it the data
                this.contentLength = (int)this.data.Length;

            // With a declared length of 20000, reads of 8192, 8192 and 3616 bytes reach it, and
            // processing starts without waiting for a zero-byte read. An empty body without the
            // header ends here with a zero-length package.
            if (this.data.Length >= this.contentLength)
            {
                // The stream is closed before any Success or Failed handler runs.
                stream.Close(); // releases the response and its connection
                this.ProcessResponse();
            }
            else if (read == 0) // The stream ended before Content-Length was reached
            {
                // Thrown into the catch below, which closes the stream and raises Failed.
                throw new EndOfStreamException();
            }
            else
            {
                stream.BeginRead(this.responseBuffer, 0, BufferSize, new AsyncCallback(WebClientResponseDataCallback), stream);
            }
        }
        catch (Exception exc)
        {
            ((Stream)asynchronousResult.AsyncState).Close();
            StartPageManagerEventArgs response = new StartPageManagerEventArgs();

            if (Failed != null)
            {
                Failed(this, response);
            }
        }
    }

    /// <summary>
    /// Only the result buffer belongs to this object. The ConnectionManager passed in is left open.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (disposing)
      {
        this.data.Close();
      }
    }

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion Private Methods
  }

  /// <summary>
  /// The <see cref="StartPageManager" /> class uses the event-based asynchronous pattern.
  /// Start operations notify their caller when they complete with an event.
  /// </summary>
  public class StartPageManagerEventArgs : EventArgs
  {
    /// <summary>
    /// StartPage package file from server as byte array
    /// This can then be unzipped and processed.
    /// </summary>
    public byte[] StartPagePackageData { get; set; }
  }
}
