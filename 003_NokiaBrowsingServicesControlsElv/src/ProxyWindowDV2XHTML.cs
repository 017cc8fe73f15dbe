/*
 * Hosts one WebBrowser that renders dv2xhtml documents fetched through a proxy, and keeps several
 * tabs, each with its own UserAgentProxy, a back stack of Page objects and a queue of deferred
 * events. User actions (Navigate, and clicks or form posts that the injected page script reports
 * through ScriptNotify) copy the window's settings into the active tab's user agent and start a
 * request. The user agent answers through five shared callbacks that find the tab by id and hand
 * their work to the UI thread through the Dispatcher. A document becomes a Page appended to the
 * tab's Fastback list. An image is stored on the tab's current page and injected into the shown
 * document once it has loaded. Results for a tab that is not active are queued in its Events list
 * and raised when SwitchCurrentStack activates it; m_windows is locked at every read and write
 * because the callbacks reach it from other threads.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.Dv2xhtml;
using Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.UserAgent;

#endregion

namespace Nokia.Browsing.Services.Controls.Elvelix
{
    /// <summary>
    /// The browsing view: one WebBrowser that shows the dv2xhtml pages the proxy sends, and per tab one UserAgentProxy,
    /// its pages (for going back) and the events that came while the tab was in the background.
    /// </summary>
    public class ProxyWindowDV2XHTML : UserControl, ProxyWindow
    {
        /// <summary>
        /// Pixel width of tab thumbnails and of the saved offline thumbnail; the height follows the
        /// browser's aspect ratio through ThumbnailHeight.
        /// </summary>
        private const int TabThumbnailWidth = 200;

        public delegate void ProxyWindowEventHandler(object sender, ProxyWindowEventArgs e);

        // Page loads; the device's proxy credentials; the proxy's questions; what the user does on the page.
        public event ProxyWindowEventHandler Navigating, GotDocumentResponse, Progress, GotDocumentSize, Navigated, NavigationFailed;
        /// <summary>
        /// The four NewDevice* events are raised directly inside the result callback, on the thread
        /// that callback runs on, without going through the Dispatcher.
        /// </summary>
        public event ProxyWindowEventHandler NewDeviceId, NewDeviceKey, NewDeviceUtc, NewDeviceOffset, ProxyAuthUpdate, ProxyAuthDeny,
            ProxySecureTokenRequestFailed, FetchNewDeviceIdAndKey, RequestDeferredForSecureId;
        public event ProxyWindowEventHandler DownloadOption, JavaScriptAlert, JavaScriptConfirm, JavaScriptPrompt,
            JavaScriptConfirmBadCertificate, BasicAuthDialog;
        /// <summary>
        /// OfflineRequest fires when a link is followed on an offline page; PlayVideo, TextSelected
        /// and TextDeselected come from script messages; the last three come from the context menu.
        /// </summary>
        public event ProxyWindowEventHandler OfflineRequest, TextSelected, TextDeselected, PlayVideo, NewTabFromContextMenu,
            SaveImageToSkydrive, ImageDownloadStart, ImageDownloadComplete;

        // Settings; each tab's user agent gets them before each request (ApplySettings).
        public int WindowID { get; set; }
        /// <summary>
        /// Used once: the next page built copies it, and both NavigateToOfflinePage and
        /// UserAgentDocumentCallback then reset it to false.
        /// </summary>
        public bool LoadFromTile { get; set; }
        /// <summary>
        /// While true, Navigate and FollowLink send nothing and raise RequestDeferredForSecureId
        /// instead; GoFetchNewDeviceIdAndKey does not check it.
        /// </summary>
        public bool SecureIdRequestPending { get; set; }
        public DnsEndPoint ProxyServerTCP { get; set; }
        public DnsEndPoint ProxyServerSSL { get; set; }
        public long DeviceUTC { get; set; }
        /// <summary>
        /// Accumulated, not replaced: each PAGELOAD_NEWDEVICEOFFSET result adds its value to this
        /// one.
        /// </summary>
        public long DeviceOffset { get; set; }
        public byte ImageQualityLevel { get; set; }
        public string ContentDeliveryType { get; set; }
        /// <summary>
        /// Becomes the failure message when a failed load reports no numeric status.
        /// </summary>
        public string GenericErrorMessage { get; set; }
        public bool InjectTimingData { get; set; }
        /// <summary>
        /// UI strings looked up by key (the default page text, context menu headers); when it is
        /// null or the key is missing, the default page stays empty and a menu item shows the key
        /// itself.
        /// </summary>
        public Dictionary<string, string> TextDictionary { get; set; }
        public bool UsingWebClient { get; set; }

        /// <summary>
        /// Never null: a null value is stored as an empty string, so ApplySettings and
        /// DownloadImage always pass a string on.
        /// </summary>
        public string DeviceId
        {
            get { return m_deviceId; }
            set { m_deviceId = value ?? ""; }
        }

        /// <summary>
        /// Same null-to-empty rule as DeviceId.
        /// </summary>
        public string DeviceKey
        {
            get { return m_deviceKey; }
            set { m_deviceKey = value ?? ""; }
        }

        // Proxy server related: the callbacks are held in fields so they live as long as this window.
        UserAgentProxy.UserAgentLoadProgressCallbackType d_UserAgentLoadProgressCallback;
        /// <summary>
        /// Every tab's user agent gets these same delegate instances; the tab id each callback
        /// receives picks the WindowData it acts on.
        /// </summary>
        UserAgentProxy.UserAgentLoadResultCallbackType d_UserAgentLoadResultCallback;
        UserAgentProxy.UserAgentDocumentCallbackType d_UserAgentDocumentCallback;
        UserAgentProxy.UserAgentImageCallbackType d_UserAgentImageCallback;
        UserAgentProxy.UserAgentImageAsColorCallbackType d_UserAgentImageAsColorCallback;

        /// <summary>
        /// Shared by all tabs and by downloads; after a request is stopped or ends, runRequests is
        /// called so queued requests can start.
        /// </summary>
        private ConnectionManager.ConnectionManager m_connectionManager;
        private WebBrowser m_webBrowser;
        private ContextMenu m_contextMenu;
        private string m_deviceId = "";
        private string m_deviceKey = "";
        // Every tab by id (also one not yet pushed); m_windowIds holds the pushed ones in slot order.
        private Dictionary<int, WindowData> m_windows = new Dictionary<int, WindowData>();
        private List<int> m_windowIds = new List<int>();
        /// <summary>
        /// Never null once constructed: when the active tab is deleted, a fresh placeholder with id
        /// -1 takes its place.
        /// </summary>
        private WindowData m_active;
        // The page whose document the WebBrowser shows, and whether that document has loaded (images can go in).
        private Page m_shownPage;
        /// <summary>
        /// Images that arrive before LoadCompleted are only stored on the page; LoadCompleted
        /// replays them all into the document.
        /// </summary>
        private bool m_shownLoaded;

        /// <summary>
        /// The first tab is registered in m_windows under windowId, but it only enters m_windowIds
        /// when PushCurrentTab or AddNewTab runs.
        /// </summary>
        public ProxyWindowDV2XHTML(ConnectionManager.ConnectionManager cm, int windowId)
        {
            m_connectionManager = cm;
            // Each delegate is created once, so every user agent made later by NewUserAgent gets
            // the same instances.
            d_UserAgentLoadProgressCallback = new UserAgentProxy.UserAgentLoadProgressCallbackType(UserAgentLoadProgressCallback);
            d_UserAgentLoadResultCallback = new UserAgentProxy.UserAgentLoadResultCallbackType(UserAgentLoadResultCallback);
            d_UserAgentDocumentCallback = new UserAgentProxy.UserAgentDocumentCallbackType(UserAgentDocumentCallback);
            d_UserAgentImageCallback = new UserAgentProxy.UserAgentImageCallbackType(UserAgentImageCallback);
            d_UserAgentImageAsColorCallback = new UserAgentProxy.UserAgentImageAsColorCallbackType(UserAgentImageAsColorCallback);

            m_webBrowser = new WebBrowser();
            // Script must run: the injected client-side script reports clicks through ScriptNotify
            // and receives images through InvokeScript.
            m_webBrowser.IsScriptEnabled = true;
            m_webBrowser.Background = new SolidColorBrush(Colors.White);
            m_webBrowser.ScriptNotify += WebBrowser_ScriptNotify;
            m_webBrowser.LoadCompleted += WebBrowser_LoadCompleted;
            m_contextMenu = new ContextMenu();
            // The menu starts empty; OpenContextMenu refills it for each hold message.
            ContextMenuService.SetContextMenu(m_webBrowser, m_contextMenu);
            Content = m_webBrowser;

            WindowID = windowId;
            m_active = NewWindowData(windowId);
        }

        #region ProxyWindow

        public bool CanGoBack()
        {
            // The last Fastback entry is the current page, so going back needs at least two
            // entries.
            return m_active.Fastback.Count > 1;
        }

        /// <summary>
        /// Shows the previous page of the active tab from memory (no request) and returns its address, or null.
        /// </summary>
        public string GoBack()
        {
            WindowData w = m_active;
            if (!CanGoBack())
            {
                return null;
            }
            // Requests of the active tab are stopped first, so a load in progress does not go on
            // to append its page over the one restored.
            Stop();
            // The page being left is deleted and dropped. For example, with Fastback [A, B, C], C
            // is deleted, B becomes current and B's address is returned.
            w.Fastback[w.Fastback.Count - 1].Delete();
            w.Fastback.RemoveAt(w.Fastback.Count - 1);
            // History is trimmed together with Fastback; the check lets an empty History pass
            // without an exception.
            if (w.History.Count > 0)
            {
                w.History.RemoveAt(w.History.Count - 1);
            }
            // The new last entry is shown from its stored document, so nothing is sent to the
            // proxy.
            SetCurrentPage(w, w.Fastback[w.Fastback.Count - 1]);
            Show(w.currentPage);
            return w.currentPage.GetContentLocation();
        }

        public void Stop()
        {
            // Acts on the active tab only; runRequests then lets other queued requests proceed.
            StopRequests(m_active.UserAgent.Stop);
            m_connectionManager.runRequests();
        }

        public void Navigate(Uri uri)
        {
            if (SecureIdRequestPending)
            {
                Raise(RequestDeferredForSecureId, new ProxyWindowEventArgs() { WindowId = WindowID });
                return;
            }
            // The address as typed; it is cleared when the load reports PAGELOAD_DONE.
            m_active.RequestedUri = uri.OriginalString;
            // Settings are copied before each request, so credentials or servers changed since the
            // user agent was made still take effect.
            ApplySettings(m_active.UserAgent);
            m_active.UserAgent.Load(uri, "");
        }

        public string GetContentLocation()
        {
            return m_active.ContentLocation ?? "";
        }

        public void GoFetchNewDeviceIdAndKey()
        {
            // The event is raised before the load to the proxy-auth address starts; unlike
            // Navigate, this does not check SecureIdRequestPending.
            Raise(FetchNewDeviceIdAndKey, new ProxyWindowEventArgs() { WindowId = WindowID });
            ApplySettings(m_active.UserAgent);
            m_active.UserAgent.Load(new Uri(SecureTokenManager.PROXYAUTH_URL), "");
        }

        #endregion

        #region Tabs

        public void AddNewTab(int id)
        {
            // The outgoing tab is saved (thumbnail and registration) before m_active changes; the
            // new tab is then listed after the others.
            PushCurrentTab();
            m_active = NewWindowData(id);
            WindowID = id;
            lock (m_windows)
            {
                m_windowIds.Add(id);
            }
        }

        public void PushCurrentTab()
        {
            // -1 marks the placeholder left after the active tab was deleted; it is never added to
            // the tab list.
            if (WindowID < 0)
            {
                return;
            }
            // A thumbnail is taken only when the browser actually shows this tab's page; otherwise
            // the snapshot would picture something else, such as the default page.
            if (m_active.currentPage != null && m_active.currentPage == m_shownPage)
            {
                m_active.Thumbnail = Thumbnail(TabThumbnailWidth);
            }
            lock (m_windows)
            {
                m_windows[WindowID] = m_active;
                // Pushing the same tab twice does not list it twice.
                if (!m_windowIds.Contains(WindowID))
                {
                    m_windowIds.Add(WindowID);
                }
            }
        }

        /// <summary>
        /// Makes tab id the active one and raises the events that came while it was in the background.
        /// </summary>
        public void SwitchCurrentStack(int id)
        {
            // The target is looked up before the current tab is pushed. An unknown id leaves the
            // current tab pushed and still active.
            WindowData w = Tab(id);
            PushCurrentTab();
            if (w == null)
            {
                return;
            }
            m_active = w;
            WindowID = id;
            // The queue is detached and replaced before raising, so each stored event is raised
            // once, in arrival order. Progress was never queued. The browser is not redrawn here;
            // RestoreWindow shows the newly active tab's page.
            List<EventData> events = w.Events;
            w.Events = new List<EventData>();
            foreach (EventData data in events)
            {
                Raise(HandlerOf(data.EventType), data.Event);
            }
        }

        public void DeleteTab(int id)
        {
            WindowData w = Tab(id);
            if (w == null)
            {
                return;
            }
            // The user agent's Stop also stops the tab's requests in the connection manager.
            StopRequests(w.UserAgent.Stop);
            m_connectionManager.runRequests();
            // Every page of the tab, including the current one, is deleted.
            foreach (Page page in w.Fastback)
            {
                page.Delete();
            }
            lock (m_windows)
            {
                m_windows.Remove(id);
                m_windowIds.Remove(id);
            }
            // Deleting the active tab leaves a placeholder with id -1 and the default page; the
            // caller must switch to another tab to get content back.
            if (w == m_active)
            {
                m_active = NewWindowData(-1);
                WindowID = -1;
                NavigateToDefaultPage();
            }
        }

        public List<int> GetWindowIDs()
        {
            lock (m_windows)
            {
                // Returns a copy, so callers can iterate it without the lock while callbacks
                // change the tab list.
                return new List<int>(m_windowIds);
            }
        }

        public string GetTabPageTitle(int id)
        {
            WindowData w = Tab(id);
            // An unknown id gives an empty title rather than null; the two getters that follow act
            // the same way with "" and null.
            return w == null ? "" : w.PageTitle;
        }

        public string GetTabContentLocation(int id)
        {
            WindowData w = Tab(id);
            return w == null ? "" : w.ContentLocation;
        }

        public BitmapImage GetThumbnailImage(int id)
        {
            WindowData w = Tab(id);
            return w == null ? null : w.Thumbnail;
        }

        public bool IsNewTab()
        {
            // A tab from RecoverState has an address, so it does not count as new even though it
            // has no page.
            return m_active.currentPage == null && String.IsNullOrEmpty(m_active.ContentLocation);
        }

        /// <summary>
        /// Shows the active tab's page again (or the default page when it has none).
        /// </summary>
        public void RestoreWindow()
        {
            // A tab from RecoverState has no page yet, so the default page is shown in place of
            // its old address.
            if (m_active.currentPage != null)
            {
                Show(m_active.currentPage);
            }
            else
            {
                NavigateToDefaultPage();
            }
        }

        /// <summary>
        /// A tab kept from an earlier run: its title, address and thumbnail only, until it is loaded again.
        /// </summary>
        public void RecoverState(int id, string title, string loc, bool isActive, BitmapImage thumb)
        {
            // NewWindowData registers the tab in m_windows and replaces any tab already kept under
            // the same id.
            WindowData w = NewWindowData(id);
            w.PageTitle = title ?? "";
            w.ContentLocation = loc ?? "";
            w.Thumbnail = thumb;
            // Marks the tab as holding only saved details; it has no page and no history until a
            // new load.
            w.Tombstoned = true;
            lock (m_windows)
            {
                if (!m_windowIds.Contains(id))
                {
                    m_windowIds.Add(id);
                }
            }
            // When the tab is not active, m_active and WindowID keep their values.
            if (isActive)
            {
                m_active = w;
                WindowID = id;
            }
        }

        public void SetNewUserAgentProxy(int id)
        {
            WindowData w = Tab(id);
            if (w != null)
            {
                // The old agent's requests are stopped before it is replaced; the new agent gets
                // the current settings from NewUserAgent.
                StopRequests(w.UserAgent.Stop);
                w.UserAgent = NewUserAgent(id);
            }
        }

        public WindowData GetActiveTabState()
        {
            return m_active;
        }

        public double GetProgressAmount()
        {
            // The last value the progress callback reported for the active tab; it is reset to 0
            // when a load starts.
            return m_active.LoadProgress;
        }

        public void ClearWindowHistory()
        {
            WindowData w = m_active;
            // Every page but the current one is deleted. For example, Fastback [A, B, C] with C
            // current becomes [C], and History holds only C's address, so CanGoBack returns false.
            foreach (Page page in w.Fastback)
            {
                if (page != w.currentPage)
                {
                    page.Delete();
                }
            }
            w.Fastback.Clear();
            w.History.Clear();
            if (w.currentPage != null)
            {
                w.Fastback.Add(w.currentPage);
                w.History.Add(w.currentPage.GetContentLocation());
            }
        }

        #endregion

        #region Page and offline

        public void NavigateToDefaultPage()
        {
            string text = TextDictionary != null && TextDictionary.ContainsKey("DefaultPageText") ? TextDictionary["DefaultPageText"] : "";
            // With no shown page, a late LoadCompleted or image injects nothing, and
            // PushCurrentTab takes no thumbnail of this page.
            m_shownPage = null;
            // The text is HTML-encoded, so it appears as plain text and cannot add markup.
            m_webBrowser.NavigateToString("<html><head><title></title></head><body>" + WebUtility.HtmlEncode(text) + "</body></html>");
        }

        /// <summary>
        /// Shows a page kept by savePage in folder offlineId/ of isolated storage.
        /// </summary>
        public void NavigateToOfflinePage(string offlineId, string title, string url, bool makeVisible)
        {
            Page page = new Page(0, title, url, LoadFromTile, url.StartsWith("https://"), true);
            LoadFromTile = false;
            // The folder name must be a decimal number; Convert.ToInt32 throws a FormatException
            // otherwise.
            page.SetOffline(Convert.ToInt32(offlineId));
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                page.SetDocData(new MemoryStream(ReadFile(store, offlineId + "/document.xhtml")));
                // Files whose name is not a number, such as document.xhtml and thumbnail.jpg, fail
                // TryParse and are skipped.
                foreach (string name in store.GetFileNames(offlineId + "/*"))
                {
                    int index;
                    if (!Int32.TryParse(Path.GetFileNameWithoutExtension(name), out index))
                    {
                        continue;
                    }
                    byte[] data = ReadFile(store, offlineId + "/" + name);
                    string extension = Path.GetExtension(name);
                    // A .color file holds the colour text that savePage wrote; any extension other
                    // than .png is read as JPEG.
                    if (extension == ".color")
                    {
                        page.AddImage(new ImageHolder() { Index = index, Type = "color", ContentLocation = Encoding.UTF8.GetString(data, 0, data.Length) });
                    }
                    else
                    {
                        page.AddImage(new ImageHolder() { Index = index, Type = extension == ".png" ? "image/png" : "image/jpg", Data = data });
                    }
                }
            }
            // The active tab's requests are stopped, so a late document cannot land over the
            // offline page.
            StopRequests(m_active.UserAgent.Stop);
            // The page is appended to the active tab's history and shown at once, since that tab
            // is the active one.
            AddPage(m_active, page);
            if (makeVisible)
            {
                Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Keeps the active tab's page in folder id/ of isolated storage: the document, its images (index.png/.jpg,
        /// index.color) and thumbnail.jpg.
        /// </summary>
        public void savePage(string id)
        {
            Page page = m_active.currentPage;
            if (page == null)
            {
                return;
            }
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Files are written under the given id, which NavigateToOfflinePage later parses
                // as a number.
                store.CreateDirectory(id);
                WriteFile(store, id + "/document.xhtml", page.GetDocData().ToArray());
                foreach (ImageHolder image in page.GetImageList())
                {
                    // No data means a colour-only image, whose colour string sits in
                    // ContentLocation; this matches what NavigateToOfflinePage reads back.
                    if (image.Data == null)
                    {
                        WriteFile(store, id + "/" + image.Index + ".color", Encoding.UTF8.GetBytes(image.ContentLocation));
                    }
                    else
                    {
                        // Any type other than image/png is saved with the .jpg extension.
                        WriteFile(store, id + "/" + image.Index + (image.Type == "image/png" ? ".png" : ".jpg"), image.Data);
                    }
                }
                using (IsolatedStorageFileStream stream = store.CreateFile(id + "/thumbnail.jpg"))
                {
                    // A JPEG of the browser at its current state, quality 85, sized like a tab
                    // thumbnail.
                    Snapshot(TabThumbnailWidth).SaveJpeg(stream, TabThumbnailWidth, ThumbnailHeight(TabThumbnailWidth), 0, 85);
                }
            }
        }

        public bool isOfflinePage()
        {
            // An offline id of -1 marks a page that came from the proxy.
            return m_active.currentPage != null && m_active.currentPage.GetOfflineId() != -1;
        }

        /// <summary>
        /// -1, 1 for an offline page, 2 for a page the magazine opened.
        /// </summary>
        public int getServiceReferer()
        {
            return m_active.currentPage == null ? -1 : m_active.currentPage.GetServiceReferer();
        }

        public void SetMagazineRequest()
        {
            if (m_active.currentPage != null)
            {
                m_active.currentPage.SetMagazineRequest();
            }
        }

        public bool LoadedFromTile()
        {
            return m_active.currentPage != null && m_active.currentPage.GetLoadedFromTile();
        }

        public string CurrentContentLocation()
        {
            // Falls back to the tab's stored address, which is set even for a tab from
            // RecoverState that has no page.
            return m_active.currentPage != null ? m_active.currentPage.GetContentLocation() : GetContentLocation();
        }

        public string CurrentPageTitle()
        {
            // Same fallback as CurrentContentLocation, using the stored title.
            return m_active.currentPage != null ? m_active.currentPage.GetTitle() : m_active.PageTitle;
        }

        /// <summary>
        /// A picture of the shown page, width pixels wide.
        /// </summary>
        public BitmapImage Thumbnail(int width)
        {
            // The snapshot is encoded as JPEG at quality 85 and decoded again into a BitmapImage,
            // which tabs can keep after the browser moves on.
            MemoryStream stream = new MemoryStream();
            Snapshot(width).SaveJpeg(stream, width, ThumbnailHeight(width), 0, 85);
            stream.Position = 0;
            BitmapImage image = new BitmapImage();
            image.SetSource(stream);
            return image;
        }

        #endregion

        #region Dialogs and settings

        public void setPostBody(string body)
        {
            // The body is stored as UTF-8 bytes on the active tab's user agent.
            m_active.UserAgent.PostData = Encoding.UTF8.GetBytes(body);
        }

        public void setBasicAuthPostBody(string body)
        {
            // Same as setPostBody.
            m_active.UserAgent.PostData = Encoding.UTF8.GetBytes(body);
        }

        public void resetPromptResponse(string jsResponseType)
        {
            m_active.UserAgent.resetPromptResponse(jsResponseType);
        }

        /// <summary>
        /// Copies the window's settings into tab windowId's user agent, or into every tab's for -1.
        /// </summary>
        public void UpdatedSettings(int windowId)
        {
            // Runs under the m_windows lock, so tabs cannot be added or removed while settings are
            // copied.
            ForEachUserAgent(ua => ApplySettings(ua), windowId);
        }

        public WebBrowser GetWebBrowser()
        {
            return m_webBrowser;
        }

        #endregion

        #region Tab helpers

        private WindowData NewWindowData(int id)
        {
            // All collections start empty and non-null, so the other methods can use them without
            // null checks.
            WindowData w = new WindowData();
            w.PageTitle = "";
            w.ContentLocation = "";
            w.Fastback = new List<Page>();
            w.History = new List<string>();
            w.Events = new List<EventData>();
            w.UserAgent = NewUserAgent(id);
            lock (m_windows)
            {
                // Registered by id, replacing any tab kept under it; listing in m_windowIds is
                // left to the callers.
                m_windows[id] = w;
            }
            return w;
        }

        private UserAgentProxy NewUserAgent(int id)
        {
            // The id given here comes back in every callback and is how the callbacks find this
            // tab.
            UserAgentProxy ua = new UserAgentProxy(
                d_UserAgentLoadProgressCallback,
                d_UserAgentLoadResultCallback,
                d_UserAgentDocumentCallback,
                d_UserAgentImageCallback,
                d_UserAgentImageAsColorCallback,
                m_connectionManager,
                id);
            ApplySettings(ua);
            return ua;
        }

        /// <summary>
        /// Copies every setting field, so the user agent always gets the window's latest values.
        /// </summary>
        private void ApplySettings(UserAgentProxy ua)
        {
            // Protocol 1 (POST) is the only one the connection manager can send.
            ua.Protocol = 1;
            ua.ProxyServerTCP = ProxyServerTCP;
            ua.ProxyServerSSL = ProxyServerSSL;
            ua.DeviceId = DeviceId;
            ua.DeviceKey = DeviceKey;
            ua.DeviceUTC = DeviceUTC;
            ua.DeviceOffset = DeviceOffset;
            ua.ImageQualityLevel = ImageQualityLevel;
            ua.ContentDeliveryType = ContentDeliveryType;
            ua.GenericErrorMessage = GenericErrorMessage;
            ua.UsingWebClient = UsingWebClient;
        }

        /// <summary>
        /// Returns null for an id that was never added or was deleted, so callbacks for a deleted
        /// tab do nothing.
        /// </summary>
        private WindowData Tab(int id)
        {
            lock (m_windows)
            {
                WindowData w;
                return m_windows.TryGetValue(id, out w) ? w : null;
            }
        }

        /// <summary>
        /// The action runs while the lock is held; -1 selects every tab, including one not yet
        /// listed in m_windowIds.
        /// </summary>
        private void ForEachUserAgent(Action<UserAgentProxy> action, int windowId)
        {
            lock (m_windows)
            {
                foreach (KeyValuePair<int, WindowData> pair in m_windows)
                {
                    if (windowId == -1 || windowId == pair.Key)
                    {
                        action(pair.Value.UserAgent);
                    }
                }
            }
        }

        /// <summary>
        /// Makes page the tab's newest page (on the UI thread) and shows it when the tab is the active one.
        /// </summary>
        private void AddPage(WindowData w, Page page)
        {
            // Fastback and History are appended together, so both keep one entry per page.
            w.Fastback.Add(page);
            w.History.Add(page.GetContentLocation());
            SetCurrentPage(w, page);
            // A page for a background tab is only stored; it is shown when RestoreWindow or GoBack
            // runs for that tab.
            if (w == m_active)
            {
                Show(page);
            }
        }

        private void SetCurrentPage(WindowData w, Page page)
        {
            // The page's address, title and security are copied into the tab, so they remain
            // readable through the tab getters.
            w.currentPage = page;
            w.ContentLocation = page.GetContentLocation();
            w.PageTitle = page.GetTitle();
            w.PageIsSecure = page.GetIsSecure();
        }

        #endregion

        #region WebBrowser

        /// <summary>
        /// Puts the page's document, with the client-side script, into the WebBrowser; its images follow at LoadCompleted.
        /// </summary>
        private void Show(Page page)
        {
            m_shownPage = page;
            // Reset here and set again by LoadCompleted; until then, images for this page are only
            // stored.
            m_shownLoaded = false;
            byte[] document = page.GetDocData().ToArray();
            // The stored document is decoded as UTF-8 before it goes to NavigateToString.
            string html = Encoding.UTF8.GetString(document, 0, document.Length);
            if (page.GetInjectClientSideDv2xhtml())
            {
                // The script goes after the document only when the page asks for it; without it,
                // the InvokeScript calls in PutImage throw and are ignored.
                html += ClientSideDv2xhtmlInject.Instance.GetInject();
            }
            m_webBrowser.NavigateToString(html);
        }

        private void WebBrowser_LoadCompleted(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Null after the default page, which has no images to inject.
            if (m_shownPage != null)
            {
                m_shownLoaded = true;
                // Loops over an array copy of the image list, so any change to the list during the
                // loop cannot break it.
                foreach (ImageHolder image in m_shownPage.GetImageList().ToArray())
                {
                    PutImage(image);
                }
            }
        }

        private void PutImage(ImageHolder image)
        {
            try
            {
                if (image.Data == null)
                {
                    // Colour-only image: the script function gets the index and the colour string.
                    m_webBrowser.InvokeScript("dvSetColor", image.Index.ToString(), image.ContentLocation);
                }
                else
                {
                    // Bytes go in as a data URI, for example "data:image/png;base64,..." for a
                    // PNG.
                    m_webBrowser.InvokeScript("dvSetImage", image.Index.ToString(), "data:" + image.Type + ";base64," + Convert.ToBase64String(image.Data));
                }
            }
            catch (SystemException)
            {
                // The shown document has no client-side script.
            }
        }

        /// <summary>
        /// Messages of the client-side script (see ClientSideDv2xhtmlInject.txt).
        /// </summary>
        private void WebBrowser_ScriptNotify(object sender, NotifyEventArgs e)
        {
            // The message is "name:rest"; splitting into at most two parts keeps any colons in the
            // rest, such as those in addresses. An unknown name is ignored.
            string[] parts = e.Value.Split(new char[] { ':' }, 2);
            string rest = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "click":
                    // "click:12" follows pointer 12 with no form data; a non-numeric pointer makes
                    // Convert.ToInt32 throw.
                    FollowLink(Convert.ToInt32(rest), null);
                    break;
                case "form":
                    string[] form = rest.Split(new char[] { ':' }, 2);
                    // "form:5:a=1&b=2" follows pointer 5 with data "a=1&b=2"; a form without a
                    // second part sends "" rather than null.
                    FollowLink(Convert.ToInt32(form[0]), form.Length > 1 ? form[1] : "");
                    break;
                case "video":
                    Raise(PlayVideo, new ProxyWindowEventArgs() { WindowId = WindowID, videoUrl = rest });
                    break;
                case "select":
                    Raise(TextSelected, new ProxyWindowEventArgs() { WindowId = WindowID, SelectedText = rest });
                    break;
                case "deselect":
                    Raise(TextDeselected, new ProxyWindowEventArgs() { WindowId = WindowID });
                    break;
                case "hold":
                    // "hold:link:x:u" splits into link, x and u; the middle part is not used, and
                    // any message with fewer than three parts opens nothing.
                    string[] hold = rest.Split(new char[] { ':' }, 3);
                    if (hold.Length == 3)
                    {
                        OpenContextMenu(hold[0] == "link", hold[2]);
                    }
                    break;
            }
        }

        /// <summary>
        /// A link or form of the shown page: the proxy is asked for its target by page id and pointer.
        /// </summary>
        private void FollowLink(int pointer, string formData)
        {
            // With no current page there is nothing to send.
            Page page = m_active.currentPage;
            if (page == null)
            {
                return;
            }
            // An offline page cannot be followed through the proxy, so the listener is told
            // instead.
            if (page.GetOfflineId() != -1)
            {
                Raise(OfflineRequest, new ProxyWindowEventArgs() { WindowId = WindowID });
                return;
            }
            if (SecureIdRequestPending)
            {
                Raise(RequestDeferredForSecureId, new ProxyWindowEventArgs() { WindowId = WindowID });
                return;
            }
            ApplySettings(m_active.UserAgent);
            // The proxy resolves the target from the page's address, its page id and the pointer
            // index the script sent.
            m_active.UserAgent.Event(UserAgentProxy.REQ_CLICK, page.GetContentLocation(), page.GetPageId(), pointer, formData);
        }

        private void OpenContextMenu(bool isLink, string url)
        {
            // Items are rebuilt for each hold, so the menu always matches the item held.
            m_contextMenu.Items.Clear();
            if (isLink)
            {
                AddMenuItem("ContextMenuOpenNewWindow", () =>
                {
                    // The page's handler makes the new tab; the link is then loaded in it.
                    Raise(NewTabFromContextMenu, new ProxyWindowEventArgs() { WindowId = WindowID, loadInNewWindow = true });
                    // Navigate loads into whichever tab is active once the handlers return.
                    Navigate(new Uri(url));
                });
                // The tab view holds six tabs: at six, a link opens no new one (as on the start page's quick links).
                ((MenuItem)m_contextMenu.Items[0]).IsEnabled = GetWindowIDs().Count < 6;
            }
            else
            {
                // The image address comes from the script message; FileName gives the name used
                // for saving.
                AddMenuItem("ContextMenuDownloadImage", () => DownloadImage(url));
                AddMenuItem("ContextMenuSaveImageToSkydrive", () => Raise(SaveImageToSkydrive, new ProxyWindowEventArgs()
                {
                    WindowId = WindowID,
                    DownloadFileName = FileName(url),
                    PageId = m_active.currentPage != null ? m_active.currentPage.GetPageId() : 0,
                    ContentLocation = url
                }));
            }
            m_contextMenu.IsOpen = true;
        }

        private void AddMenuItem(string textKey, Action action)
        {
            MenuItem item = new MenuItem();
            // Falls back to the key itself when no text is found.
            item.Header = TextDictionary != null && TextDictionary.ContainsKey(textKey) ? TextDictionary[textKey] : textKey;
            item.Click += (sender, e) => action();
            m_contextMenu.Items.Add(item);
        }

        /// <summary>
        /// Fetches an image through the proxy in download mode into isolated storage folder Downloads/.
        /// </summary>
        private void DownloadImage(string url)
        {
            // The saved name is the last segment of the image's path under Downloads/.
            string name = "Downloads/" + FileName(url);
            // A separate downloader with the window's proxy and device settings; image quality is
            // not passed on.
            ProxyWindowDownload download = new ProxyWindowDownload(m_connectionManager);
            download.ProxyServerTCP = ProxyServerTCP;
            download.ProxyServerSSL = ProxyServerSSL;
            download.DeviceId = DeviceId;
            download.DeviceKey = DeviceKey;
            download.DeviceUTC = DeviceUTC;
            download.DeviceOffset = DeviceOffset;
            // Success and failure both end in DownloadDone, which checks the file size.
            download.Downloaded += (sender, e) => DownloadDone(name, url, true);
            download.DownloadFailed += (sender, e) => DownloadDone(name, url, false);
            IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication();
            storage.CreateDirectory("Downloads");
            IsolatedStorageFileStream stream = storage.CreateFile(name);
            // The start event is raised before the fetch begins, with the same name and address
            // that the completion event carries.
            Raise(ImageDownloadStart, new ProxyWindowEventArgs() { WindowId = WindowID, DownloadFileName = name, ContentLocation = url });
            // Page id 0 is sent when the active tab has no page.
            download.Fetch(name, m_active.currentPage != null ? m_active.currentPage.GetPageId() : 0, url, stream);
        }

        private void DownloadDone(string name, string url, bool succeeded)
        {
            // The download's handlers may run off the UI thread, so the work is moved onto the
            // Dispatcher.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                ProxyWindowEventArgs e = new ProxyWindowEventArgs() { WindowId = WindowID, DownloadFileName = name, ContentLocation = url };
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // The size is read back from the stored file, and a download counts as
                    // successful only if that file is not empty.
                    e.DataImages = ReadFile(store, name).Length;
                }
                e.SuccessfulDownload = succeeded && e.DataImages > 0;
                // The finished download's slot is freed for queued requests.
                m_connectionManager.runRequests();
                Raise(ImageDownloadComplete, e);
            });
        }

        #endregion

        #region User agent callbacks (the result, document and image callbacks come on a pool thread)

        private void UserAgentLoadProgressCallback(double progress, int tab, bool isDownload)
        {
            WindowData w = Tab(tab);
            // Progress of downloads and of unknown tabs is dropped.
            if (w == null || isDownload)
            {
                return;
            }
            w.LoadProgress = progress;
            Post(w, WindowData.Progress, new ProxyWindowEventArgs() { WindowId = tab, Progress = progress });
        }

        private void UserAgentLoadResultCallback(int result, string data, int tab)
        {
            WindowData w = Tab(tab);
            if (w == null)
            {
                return;
            }
            UserAgentProxy ua = w.UserAgent;
            ProxyWindowEventArgs e = new ProxyWindowEventArgs();
            e.WindowId = tab;
            // This first switch covers results that do not end the request (start, OK and the
            // device credentials); they return before the connection slot is freed.
            switch (result)
            {
                case UserAgentProxy.PAGELOAD_START:
                case UserAgentProxy.PAGELOAD_START_SSL:
                    // Reset as each load starts, so GetProgressAmount starts from 0.
                    w.LoadProgress = 0;
                    e.ContentLocation = ua.GetRequestAddress();
                    e.IsSSL = result == UserAgentProxy.PAGELOAD_START_SSL;
                    Post(w, WindowData.Navigating, e);
                    return;
                case UserAgentProxy.PAGELOAD_OK:
                case UserAgentProxy.PAGELOAD_OK_SSL:
                    // A negative code is never queued: the event is raised at once even when the
                    // tab is in the background.
                    Post(w, -UserAgentProxy.PAGELOAD_OK, e);
                    return;

                // The device's id, key and clock go into every user agent at once: the handshake reloads right after.
                case UserAgentProxy.PAGELOAD_NEWDEVICEID:
                    DeviceId = data;
                    // Each tab's agent is updated under the lock; the event is raised on this
                    // callback's thread.
                    ForEachUserAgent(each => each.DeviceId = DeviceId, -1);
                    Raise(NewDeviceId, e);
                    return;
                case UserAgentProxy.PAGELOAD_NEWDEVICEKEY:
                    DeviceKey = data;
                    ForEachUserAgent(each => each.DeviceKey = DeviceKey, -1);
                    Raise(NewDeviceKey, e);
                    return;
                case UserAgentProxy.PAGELOAD_NEWDEVICEUTC:
                    // Convert.ToInt64 throws when the data is not a number.
                    DeviceUTC = Convert.ToInt64(data);
                    ForEachUserAgent(each => each.DeviceUTC = DeviceUTC, -1);
                    Raise(NewDeviceUtc, e);
                    return;
                case UserAgentProxy.PAGELOAD_NEWDEVICEOFFSET:
                    // The proxy measures the offset against the clock already corrected by the current one.
                    DeviceOffset += Convert.ToInt64(data);
                    // For example, an offset of 300 and data "-50" give 250, which is copied into
                    // every tab's agent.
                    ForEachUserAgent(each => each.DeviceOffset = DeviceOffset, -1);
                    Raise(NewDeviceOffset, e);
                    return;
            }

            // The request has ended: its connection slot is freed and the next queued request may start.
            StopRequests(() => m_connectionManager.Stop(tab));
            m_connectionManager.runRequests();
            switch (result)
            {
                case UserAgentProxy.PAGELOAD_DONE:
                    // For example, 200 + 100 + 5000 + 10000 bytes give 15300 / 1024 = 14 KB.
                    UserAgentProxy.Payload payload = ua.GetPayload();
                    // In whole KB (truncated), as the page turns the uncompressed size into KB for its data counters.
                    e.PayloadSize = (payload.DataHttpResponseHeaders + payload.DataChunkHeaders + payload.DataMainDocument + payload.DataImages) / 1024;
                    e.UncompressedSize = ua.GetUncompressedSize();
                    // The tab's address and title are read on the UI thread, where AddPage updates
                    // them.
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        w.RequestedUri = null;
                        e.ContentLocation = w.ContentLocation;
                        e.Title = w.PageTitle;
                        Raise(GotDocumentSize, e);
                        // Already on the UI thread, so RaiseFor is called directly;
                        // GotDocumentSize is raised even for a background tab.
                        RaiseFor(w, WindowData.Navigated, e);
                    });
                    break;
                case UserAgentProxy.PAGELOAD_FAILED:
                    // Data made only of digits, such as "404", is treated as a status code; empty
                    // or other text gives the generic message.
                    bool isStatus = !String.IsNullOrEmpty(data);
                    foreach (char c in data ?? "")
                    {
                        isStatus &= Char.IsDigit(c);
                    }
                    e.ResponseStatusString = isStatus ? data : "";
                    e.ResponseErrorMessage = isStatus ? null : GenericErrorMessage;
                    e.ContentLocation = ua.GetRequestAddress();
                    if (!e.ContentLocation.Contains("://"))
                    {
                        e.ContentLocation = "http://" + e.ContentLocation;
                    }
                    Post(w, WindowData.NavigationFailed, e);
                    break;
                case UserAgentProxy.PAGELOAD_JSALERT:
                case UserAgentProxy.PAGELOAD_JSCONFIRM:
                case UserAgentProxy.PAGELOAD_JSPROMPT:
                    e.Title = data;
                    // The page's URI is used when the user agent has one, and the request address
                    // otherwise.
                    e.ContentLocation = String.IsNullOrEmpty(ua.GetURI()) ? ua.GetRequestAddress() : ua.GetURI();
                    Post(w, result == UserAgentProxy.PAGELOAD_JSALERT ? WindowData.JavaScriptAlert
                        : result == UserAgentProxy.PAGELOAD_JSCONFIRM ? WindowData.JavaScriptConfirm : WindowData.JavaScriptPrompt, e);
                    break;
                case UserAgentProxy.PAGELOAD_JSCONFIRM_BAD_CERTIFICATE:
                    e.ContentLocation = ua.GetURI();
                    Post(w, WindowData.JavaScriptConfirmBadCertificate, e);
                    break;
                case UserAgentProxy.PAGELOAD_BASIC_AUTH_REQUIRED:
                    e.ContentLocation = ua.GetURI();
                    // Raised at once for any tab, as are the other negative codes below.
                    Post(w, -UserAgentProxy.PAGELOAD_BASIC_AUTH_REQUIRED, e);
                    break;
                case UserAgentProxy.PAGELOAD_SSLREDIRECT:
                    // The page id is taken now, on the callback thread; the redirect request is
                    // sent later on the UI thread to the address in data, with pointer -1.
                    int pageId = ua.GetPageId();
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        ApplySettings(ua);
                        ua.Event(UserAgentProxy.REQ_SSLREDIRECT, data, pageId, -1, null);
                    });
                    break;
                case UserAgentProxy.PAGELOAD_DOWNLOAD:
                    // The file name and page id are passed along, so the listener can offer the
                    // download.
                    e.DownloadFileName = ua.GetContentDispositionFilename();
                    e.PageId = ua.GetPageId();
                    // The file's own address (the proxy's Content-Location); a link's request address is its page's.
                    e.ContentLocation = String.IsNullOrEmpty(ua.GetContentLocation()) ? ua.GetRequestAddress() : ua.GetContentLocation();
                    Post(w, -UserAgentProxy.PAGELOAD_DOWNLOAD, e);
                    break;
                case UserAgentProxy.PAGELOAD_PROXY_AUTH_DENIED:
                    Post(w, -UserAgentProxy.PAGELOAD_PROXY_AUTH_DENIED, e);
                    break;
                case UserAgentProxy.PAGELOAD_PROXY_AUTH_UPDATE:
                    Post(w, -UserAgentProxy.PAGELOAD_PROXY_AUTH_UPDATE, e);
                    break;
                case UserAgentProxy.PAGELOAD_PROXY_SECURE_HANDSHAKE_FAILED:
                    Post(w, -UserAgentProxy.PAGELOAD_PROXY_SECURE_HANDSHAKE_FAILED, e);
                    break;
            }
        }

        private void UserAgentDocumentCallback(int pageType, bool clientSideDv2xhtmlInject, int tab)
        {
            WindowData w = Tab(tab);
            // Only dv2xhtml documents become pages; other page types are ignored.
            if (w == null || pageType != UserAgentProxy.PAGETYPE_DV2XHTML)
            {
                return;
            }
            // The document is emptied right after this callback returns: it is copied now.
            UserAgentProxy ua = w.UserAgent;
            byte[] document = ua.GetDocument().ToArray();
            Page page = new Page(ua.GetPageId(), Title(document), ua.GetContentLocation(), LoadFromTile, ua.GetContentLocation().StartsWith("https://"), clientSideDv2xhtmlInject);
            page.SetDocData(new MemoryStream(document));
            LoadFromTile = false;
            // The page is appended on the UI thread, where the tab's lists and the browser are
            // used.
            Deployment.Current.Dispatcher.BeginInvoke(() => AddPage(w, page));
        }

        private void UserAgentImageCallback(int index, string contentType, string contentLocation, int tab)
        {
            WindowData w = Tab(tab);
            if (w != null)
            {
                // The image chunk is copied at once; the image goes to whatever page is the tab's
                // current page when the Dispatcher runs.
                AddImage(w, new ImageHolder() { Index = index, Type = contentType, ContentLocation = contentLocation, Data = w.UserAgent.GetImageChunk().ToArray() });
            }
        }

        /// <summary>
        /// An image sent as its colour only: kept as an ImageHolder of Type "color", the colour in ContentLocation.
        /// </summary>
        private void UserAgentImageAsColorCallback(int index, byte a, byte r, byte g, byte b, int tab)
        {
            WindowData w = Tab(tab);
            if (w != null)
            {
                // Alpha is dropped: r=255, g=128, b=0 gives "#FF8000".
                AddImage(w, new ImageHolder() { Index = index, Type = "color", ContentLocation = String.Format("#{0:X2}{1:X2}{2:X2}", r, g, b) });
            }
        }

        private void AddImage(WindowData w, ImageHolder image)
        {
            // Run on the UI thread, where currentPage, m_shownPage and m_shownLoaded are changed.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                Page page = w.currentPage;
                // With no current page, the image is dropped.
                if (page != null)
                {
                    page.AddImage(image);
                    // Injected now only when this page is shown and loaded; otherwise
                    // LoadCompleted injects it later.
                    if (page == m_shownPage && m_shownLoaded)
                    {
                        PutImage(image);
                    }
                }
            });
        }

        #endregion

        #region Events

        /// <summary>
        /// Raises the event on the UI thread (RaiseFor). eventType is a WindowData event constant, or minus the result
        /// code for an event that is not kept for a background tab.
        /// </summary>
        private void Post(WindowData w, int eventType, ProxyWindowEventArgs e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() => RaiseFor(w, eventType, e));
        }

        /// <summary>
        /// A background tab keeps its page events to be raised when it becomes active; its progress is dropped.
        /// </summary>
        private void RaiseFor(WindowData w, int eventType, ProxyWindowEventArgs e)
        {
            // Negative types skip this check and are always raised at once.
            if (w != m_active && eventType > 0)
            {
                if (eventType != WindowData.Progress)
                {
                    w.Events.Add(new EventData() { EventType = eventType, Event = e });
                }
                return;
            }
            // An unknown type maps to null, and Raise then does nothing.
            Raise(HandlerOf(eventType), e);
        }

        private ProxyWindowEventHandler HandlerOf(int eventType)
        {
            switch (eventType)
            {
                case WindowData.Progress: return Progress;
                case WindowData.Navigating: return Navigating;
                case WindowData.Navigated: return Navigated;
                case WindowData.NavigationFailed: return NavigationFailed;
                case WindowData.JavaScriptAlert: return JavaScriptAlert;
                case WindowData.JavaScriptConfirm: return JavaScriptConfirm;
                case WindowData.JavaScriptPrompt: return JavaScriptPrompt;
                case WindowData.JavaScriptConfirmBadCertificate: return JavaScriptConfirmBadCertificate;
                case -UserAgentProxy.PAGELOAD_OK: return GotDocumentResponse;
                case -UserAgentProxy.PAGELOAD_BASIC_AUTH_REQUIRED: return BasicAuthDialog;
                case -UserAgentProxy.PAGELOAD_DOWNLOAD: return DownloadOption;
                case -UserAgentProxy.PAGELOAD_PROXY_AUTH_DENIED: return ProxyAuthDeny;
                case -UserAgentProxy.PAGELOAD_PROXY_AUTH_UPDATE: return ProxyAuthUpdate;
                case -UserAgentProxy.PAGELOAD_PROXY_SECURE_HANDSHAKE_FAILED: return ProxySecureTokenRequestFailed;
            }
            return null;
        }

        private void Raise(ProxyWindowEventHandler handler, ProxyWindowEventArgs e)
        {
            // A null handler means no listener has subscribed.
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        #region Helpers

        private static string Title(byte[] document)
        {
            string text = Encoding.UTF8.GetString(document, 0, document.Length);
            // The first lower-case "<title>" tag is used, for example "<title> News </title>"
            // gives "News"; 7 is the length of "<title>". A missing open or close tag gives "".
            int start = text.IndexOf("<title>");
            int end = start < 0 ? -1 : text.IndexOf("</title>", start);
            return end < 0 ? "" : text.Substring(start + 7, end - start - 7).Trim();
        }

        private static string FileName(string url)
        {
            // Only the path counts, not the query: a path ending in ".../pics/cat.png" gives
            // "cat.png", and a path ending in "/" gives "image". A relative address makes new Uri
            // throw.
            string name = Path.GetFileName(new Uri(url).LocalPath);
            return name.Length > 0 ? name : "image";
        }

        private int ThumbnailHeight(int width)
        {
            // Keeps the browser's aspect ratio: a 480 x 800 browser at width 200 gives (int)(200 *
            // 800 / 480) = 333.
            return (int)(width * m_webBrowser.ActualHeight / m_webBrowser.ActualWidth);
        }

        /// <summary>
        /// The WebBrowser drawn at width pixels wide.
        /// </summary>
        private WriteableBitmap Snapshot(int width)
        {
            // One scale for both axes, such as 200 / 480 ≈ 0.417, so the picture is not distorted.
            double scale = width / m_webBrowser.ActualWidth;
            WriteableBitmap bitmap = new WriteableBitmap(width, ThumbnailHeight(width));
            bitmap.Render(m_webBrowser, new ScaleTransform() { ScaleX = scale, ScaleY = scale });
            // Invalidate commits the rendered pixels to the bitmap before it is encoded.
            bitmap.Invalidate();
            return bitmap;
        }

        /// <summary>
        /// Runs a stop of the user agent or the connection manager. On .NET, HttpWebRequest.Abort of a POST whose request
        /// stream was asked for but which was not sent yet (the user stops right after a load started) cancels the stream
        /// and marks the request aborted, then throws: it cancels a send that never began. The connection manager still
        /// holds the request; a second abort of it returns at once, so the stop is run once more to finish.
        /// </summary>
        private static void StopRequests(Action stop)
        {
            try
            {
                stop();
            }
            catch (NullReferenceException)
            {
                stop();
            }
        }

        private static byte[] ReadFile(IsolatedStorageFile store, string path)
        {
            using (IsolatedStorageFileStream stream = store.OpenFile(path, FileMode.Open, FileAccess.Read))
            {
                byte[] data = new byte[stream.Length];
                int read = 0;
                // Read may return fewer bytes than asked for, so it loops until the whole file is
                // in; a missing file throws, because FileMode.Open is used.
                while (read < data.Length)
                {
                    read += stream.Read(data, read, data.Length - read);
                }
                return data;
            }
        }

        private static void WriteFile(IsolatedStorageFile store, string path, byte[] data)
        {
            using (IsolatedStorageFileStream stream = store.CreateFile(path))
            {
                // Writes the whole array in one call; the using block closes the file.
                stream.Write(data, 0, data.Length);
            }
        }

        #endregion
    }
}
