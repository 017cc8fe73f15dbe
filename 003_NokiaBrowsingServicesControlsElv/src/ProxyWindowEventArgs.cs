using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Nokia.Browsing.Services.Controls.Elvelix
{
    /// <summary>
    /// Carries one page-load or download event from the proxy window to its listeners; fields are
    /// public and set directly by whoever raises the event.
    /// </summary>
    public class ProxyWindowEventArgs : EventArgs
    {
        public int WindowId;
        public double Progress;
        public bool IsSSL;
        public string ContentLocation;
        public string Title;
        public int PageId;
        public string DownloadFileName;
        public bool SuccessfulDownload;
        public long DataHttpResponseHeaders;
        public long DataChunkHeaders;
        public long DataMainDocument;
        public long DataImages;
        public string SelectedText;
        public bool SelectSearchText; // the page asks for the address bar text to be selected
        public string videoUrl;
		public string ResponseStatusString;
		public string ResponseErrorMessage;
        public int TabID;
        public long PayloadSize; // size of the elvelix data
        /// <summary>
        /// Stays -1 unless someone computes it, so statistics code must check for -1 before
        /// summing.
        /// </summary>
        public long UncompressedSize = -1; // size of the markup + images after uncompressing;
                                           // needed for statistics; -1 if it was not calculated
        public bool loadInNewWindow;

        /// <summary>
        /// The finalizer is empty, so it only delays collection of these objects by one garbage
        /// collection pass.
        /// </summary>
        ~ProxyWindowEventArgs()
        {
        }
    }
}
