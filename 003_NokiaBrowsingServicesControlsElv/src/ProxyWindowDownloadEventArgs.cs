#region Using Directives

using System;
using System.Windows;
using Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow;

#endregion

namespace Nokia.Browsing.Services.Controls.Elvelix
{
    /// <summary>
    /// Event arguments for downloading.
    /// </summary>
    public class ProxyWindowDownloadEventArgs : EventArgs
    {
        /// <summary>Running number of downloads (modulus 32).</summary>
        public int DownloadId;
        /// <summary>Filename of the file being downloaded.</summary>
        public string Filename;
        /// <summary>Download progress, between 0 and 1.</summary>
        public double Progress;
        /// <summary>Size of the download in bytes.</summary>
        public long Size;

        /// <summary>ContentType of the Download</summary>
        public string ContentType;
    }
}
