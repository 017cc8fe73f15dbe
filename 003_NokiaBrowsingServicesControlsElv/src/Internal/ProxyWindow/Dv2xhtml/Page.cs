/*
 * Holds one loaded page: its id, title and content location, the flags set at construction, the
 * document stream, its images and a thumbnail. The request origin is kept in referer, which stays
 * -1 until SetOffline (code 1) or SetMagazineRequest (code 2) changes it. Delete releases the
 * document stream and empties the image list.
 */
using System;
using System.Collections.Generic;
using Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow;
using System.IO;
using System.Windows.Media.Imaging;

namespace Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.Dv2xhtml
{
    /// <summary>
    /// One image attached to a page through AddImage; the caller fills its fields and nothing here
    /// checks them.
    /// </summary>
    internal class ImageHolder
    {
        public int Index;
        public string Type;
        public string ContentLocation;
        public byte[] Data;
    }

    internal class Page
    {
        private const int OFFLINE_REQUEST = 1;
        private const int MAGAZINE_REQUEST = 2;
        private int referer;
        private int m_pageId;
        private int offlineId;
        private string m_title;
        private string m_contentLocation;
        private MemoryStream m_docData = null;
        private List<ImageHolder> m_images = null;
        private bool m_injectClientSideDv2xhtml;
        private bool m_loadedFromTile;
        private bool m_isSecure;
        private BitmapImage m_thumbnail;

        public Page(int pageId, string title, string contentLocation, bool loadedFromTile, bool isSecure, bool injectClientSideDv2xhtml)
        {
            m_pageId = pageId;
            m_title = title;
            m_contentLocation = contentLocation;
            m_loadedFromTile = loadedFromTile;
            m_isSecure = isSecure;

            m_images = new List<ImageHolder>();
            // -1 marks that no offline id or request origin has been set yet.
            offlineId = -1;
            referer = -1;
            m_injectClientSideDv2xhtml = injectClientSideDv2xhtml;
        }

        /// <summary>
        /// The page owns the stream given to SetDocData, so Delete disposes it; the images are only
        /// removed from the list.
        /// </summary>
        public void Delete()
        {
            if (m_docData != null)
                m_docData.Dispose();
            m_images.Clear();
        }

        public int GetPageId()
        {
            return m_pageId;
        }

        public string GetTitle()
        {
            return m_title;
        }

        public void SetMagazineRequest()
        {
            referer = MAGAZINE_REQUEST;
        }

        /// <summary>
        /// Sets referer as well as the id. A later SetMagazineRequest changes referer to 2 but
        /// keeps offlineId, so SetOffline(7) followed by SetMagazineRequest gives referer 2 and
        /// offline id 7.
        /// </summary>
        public void SetOffline(int value)
        {
            offlineId = value;
            referer = OFFLINE_REQUEST;
        }

        public int GetOfflineId()
        {
            return offlineId;
        }

        public int GetServiceReferer()
        {
            return referer;
        }

        public string GetContentLocation()
        {
            return m_contentLocation;
        }

        public void SetDocData(MemoryStream docData)
        {
            // Replaces the reference without disposing any earlier stream; only the stream set
            // last is disposed by Delete.
            m_docData = docData;
        }

        public MemoryStream GetDocData()
        {
            return m_docData;
        }
        public void AddImage(ImageHolder imageHolder)
        {
            m_images.Add(imageHolder);
        }

        public List<ImageHolder> GetImageList()
        {
            // Returns the live list, not a copy, so changes made by the caller affect the page.
            return m_images;
        }

        public bool GetInjectClientSideDv2xhtml()
        {
            return m_injectClientSideDv2xhtml;
        }

        public bool GetLoadedFromTile()
        {
            return m_loadedFromTile;
        }

        public void SetThumbnail(BitmapImage image)
        {
            m_thumbnail = image;
        }

        public BitmapImage GetThumbnail()
        {
            return m_thumbnail;
        }

        public bool GetIsSecure()
        {
            return m_isSecure;
        }
    }
}
