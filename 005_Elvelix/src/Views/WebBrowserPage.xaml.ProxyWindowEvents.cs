/*
 * Reacts to events raised by the proxy browsing window and to magazine feed callbacks, and turns
 * them into page state. Navigation start, progress, completion and failure drive the URL bar,
 * progress bar, menu items and error panel, while document-size and image-download events add to
 * data-usage counters in App.AppSettings. Script alerts, prompts, confirms, basic-auth and
 * bad-certificate events store originalRequestedURL and show a popup panel; that panel's buttons
 * post a response body and reload that address. Feed callbacks update the magazine database, show
 * a toast and keep rssCheckUrlsInProgress current. Most control updates are marshalled through
 * Dispatcher.BeginInvoke; isTranslateRequest is shared between the navigation and size handlers.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Info;
using System.Windows.Threading;
using Nokia.Browsing.Services.Controls.Elvelix;
using Microsoft.Phone.Tasks;

using Microsoft.Phone.Net.NetworkInformation;

using Newtonsoft.Json.Linq;

using System.Threading;
using Elvelix.ColorSchemes;
using Elvelix.Utilities;


namespace Elvelix.Views
{
    public partial class WebBrowserPage : PhoneApplicationPage
    {
        /// <summary>
        /// Detaches this page's handlers from the given proxy window, so that window stops driving
        /// this page's controls and counters.
        /// </summary>
        private void deselectHandlers(ProxyWindowDV2XHTML window)
        {
            window.Navigating -= ProxyWindowNavigatingEvent;
            window.Progress -= ProxyWindowProgressEvent;
            window.Navigated -= ProxyWindowNavigatedEvent;
            window.GotDocumentSize -= ProxyWindowGotDocumentSize;
            window.NavigationFailed -= ProxyWindowNavigationFailedEvent;
            window.NewDeviceId -= ProxyWindowNewDeviceIdEvent;
            window.NewDeviceKey -= ProxyWindowNewDeviceKeyEvent;
            window.NewDeviceUtc -= ProxyWindowNewDeviceUtcEvent;
            window.NewDeviceOffset -= ProxyWindowNewDeviceOffsetEvent;
            window.ProxyAuthUpdate -= ProxyWindowProxyAuthUpdate;
            window.DownloadOption -= ProxyWindowDownloadOptionEvent;
            window.JavaScriptAlert -= ProxyWindowJavaScriptAlertEvent;
            window.JavaScriptPrompt -= ProxyWindowJavaScriptPromptEvent;
            window.JavaScriptConfirm -= ProxyWindowJavaScriptConfirmEvent;
            window.FetchNewDeviceIdAndKey -= ProxyWindowFetchNewDeviceIdAndKey;
            window.TextSelected -= ProxyWindowTextSelectedEvent;
            window.TextDeselected -= ProxyWindowTextDeselectedEvent;
            window.PlayVideo -= ProxyWindowPlayVideoEvent;
            window.BasicAuthDialog -= ProxyWindowBasicAuthEvent;
            window.ProxySecureTokenRequestFailed -= ProxyWindowSecureKeyRequestFailedEvent;
            window.ProxyAuthDeny -= ProxyWindowProxyAuthDenyEvent;
            window.OfflineRequest -= ProxyWindowOfflineRequestEvent;
            window.RequestDeferredForSecureId -= ProxyWindowRequestDeferredEvent;
            window.NewTabFromContextMenu -= ProxyWindowNewTabEvent;
            window.SaveImageToSkydrive -= ProxyWindowSaveImageToSkydriveEvent;
            window.ImageDownloadComplete -= ProxyWindowImageDownloadCompleteEvent;
            window.ImageDownloadStart -= ProxyWindowImageDownloadStartEvent;
            window.JavaScriptConfirmBadCertificate -= ProxyWindowJavaScriptConfirmBadCertificateEvent;
        }

        public void ProxyWindowNavigatingEvent(object sender, ProxyWindowEventArgs e)
        {
            // Only events for the active proxy window change the bar; events from background tabs
            // are dropped.
            if (App.ProxyWindow.WindowID == e.WindowId)
            {
                Dispatcher.BeginInvoke(delegate
                {
                    // The URL bar text is left alone while the user is typing in the address box,
                    // so their input is not overwritten.
                    if (null != e.ContentLocation && !UniversalBar.EnterURLBoxFocused)
                    {
                        this.UniversalBar.UpdateURLBarText(e.ContentLocation);
                    }
                    // Saving offline and sharing are turned off while a new page is loading.
                    DisableMenuItem(Elvelix.Resources.Labels.SaveOfflineMenuItemLabel);
                    DisableMenuItem(Elvelix.Resources.Labels.ShareAppBarLabel);
                    // The saved-page icon is cleared only when the event's window matches the
                    // window id kept in application state.
                    if (Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]) == e.WindowId)
                    {
                        this.SavedPageDisplayIcon(false);
                    }
                    this.UniversalBar.HideSmartText();
                    this.UniversalBar.ShowMenuButton();
                    // During a translate load, the stop button and progress bar stay hidden and
                    // full screen is left as it is.
                    if (!isTranslateRequest)
                    {
                        ShowStopButton();
                        UrlProgressBar_Show();
                        CloseFullScreen();
                    }
                });
            }
        }

        private void ProxyWindowRequestDeferredEvent(object sender, ProxyWindowEventArgs e)
        {
            Dispatcher.BeginInvoke(delegate
            {
                // Shows the secure-request panel and clears the stored address. It then listens
                // for the device-update completion from the secure token updater.
                SecureRequestPanel.Visibility = Visibility.Visible;
                originalRequestedURL = string.Empty;
                App.AppSettings.secureTokenUpdater.NewDeviceUpdateComplete += new SecureTokenUpdater.SecureTokenUpdaterEventHandler(UpdateDeviceIdCompleteEvent);
            });
        }

        private void ProxyWindowNewTabEvent(object sender, ProxyWindowEventArgs e)
        {
            AnalyticsUtils.LogEvent("New Tab Created from Context Menu", null);
            StopVisibilityTimer();
            // Opens a new browser page and refreshes the tab count from the proxy window's current
            // list of window ids.
            MakeNewWebBrowserPage(false);

            DisableMenuItem(Elvelix.Resources.Labels.PinToStartMenuItemLabel);

            // For a tab that is not loading into a new window, the URL bar shows the default
            // prompt text.
            if (!e.loadInNewWindow)
            {
                this.UniversalBar.UpdateURLBarText(Elvelix.Resources.Labels.EnterURLTextBoxDefaultText);
            }
            this.UniversalBar.SetNumberOfAvailableWindows(App.ProxyWindow.GetWindowIDs().Count);
        }

        private void ProxyWindowSaveImageToSkydriveEvent(object sender, ProxyWindowEventArgs e)
        {
            AnalyticsUtils.LogEvent("Image Saved to SkyDrive", null);
            // Keeps the download's file name, page id and content location in page text fields
            // while the sign-in flow runs.
            DownloadFilename.Text = e.DownloadFileName;
            DownloadPageId.Text = (e.PageId).ToString();
            DownloadContentLocation.Text = e.ContentLocation;
            // The sign-in browser runs script but stays collapsed, while a cover with an
            // indeterminate progress bar is shown.
            webBrowserWLLogin.IsScriptEnabled = true;
            webBrowserWLLogin.Visibility = Visibility.Collapsed;
            DownloadDecision.Visibility = Visibility.Collapsed;
            WindowsLiveLoginCover.Visibility = Visibility.Visible;

            HideAddressPanel();

            WindowsLiveLoginProgressBar.IsIndeterminate = true;
            // Builds an OAuth 2.0 authorization request that asks for an authorization code. The
            // scopes requested are sign-in, basic profile and storage update, with the touch
            // display.
            string url = string.Empty;
            url += "https://login.live.com/oauth20_authorize.srf?";
            url += "client_id=YOUR_WL_CLIENT_ID";
            url += "&scope=wl.signin%20wl.basic%20wl.skydrive_update";
            url += "&response_type=code";
            url += "&display=touch";
            url += "&redirect_uri=http://login-callback.example/WLLogin/callback";

            webBrowserWLLogin.Navigate(new Uri(url));
        }

        public void ProxyWindowImageDownloadStartEvent(object sender, ProxyWindowEventArgs e)
        {
            AnalyticsUtils.LogEvent("Image Downloaded to Device", null);
            Dispatcher.BeginInvoke(() =>
            {
                // Resets the toast first, then attaches the tap handler and message before sliding
                // the toast in.
                resetToastState(true);
                ToastMessagePopup.Tap += this.ImageDownloadToast_Tap;
                ToastMessageMessage.Text = Elvelix.Resources.Labels.ImageDownloadStartMessage;
            
                MessageSlideIn(ToastMessagePopup);
            }); 
        }

        public void ProxyWindowImageDownloadCompleteEvent(object sender, ProxyWindowEventArgs e)
        {
            // Adds header, chunk-header, document and image byte counts and rounds up to whole
            // kilobytes. For example, 1500 + 500 + 0 + 2048 = 4048 bytes gives 3.95, which becomes
            // 4.
            Double dataUsed = Math.Ceiling((e.DataHttpResponseHeaders + e.DataChunkHeaders + e.DataMainDocument + e.DataImages) / 1024d);
            // The total is added on the calling thread, before any toast is shown.
            App.AppSettings.ds_TotalImageDownloadDataUsed += (long)dataUsed;
            Dispatcher.BeginInvoke(() =>
            {
                resetToastState(true);
                ToastMessagePopup.Tap += this.ImageDownloadToast_Tap;
                // The toast text depends only on SuccessfulDownload; the data used is counted in
                // both cases.
                if (e.SuccessfulDownload)
                {
                    ToastMessageMessage.Text = Elvelix.Resources.Labels.ImageDownloadFinishedMessage;
                } else
                {
                    ToastMessageMessage.Text = Elvelix.Resources.Labels.ImageDownloadFailureMessage;
                }

                MessageSlideIn(ToastMessagePopup);
            });
        }

        void ImageDownloadToast_Tap(object sender, EventArgs e)
        {
        }

        public void ProxyWindowGotDocumentResponse(object sender, ProxyWindowEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Runs only when the translate panel is open. That panel is always collapsed, but
                // the address panel comes back only for a load that is not a translation.
                if (TranslatePanel.Visibility == Visibility.Visible)
                {
                    if(!isTranslateRequest)
                        ShowAddressPanel(false);
                    TranslatePanel.Visibility = Visibility.Collapsed;
                }
            });
        }

        public void ProxyWindowProgressEvent(object sender, ProxyWindowEventArgs e)
        {
            // The stopped state is read on the calling thread, so progress that arrives after the
            // user stops the tab is ignored.
            if (!App.ProxyWindow.GetActiveTabState().Stopped())
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (!isTranslateRequest)
                        UrlProgressBar_Show();

                    // Values outside 0–100 still show the bar but leave its value and
                    // indeterminate mode as they were.
                    if (e.Progress >= 0 && e.Progress <= 100)
                    {
                        this.UniversalBar.GetProgressBar().IsIndeterminate = false;
                        this.UniversalBar.GetProgressBar().Value = e.Progress;
                    }
                });    
            }
        }

        public void ProxyWindowGotDocumentSize(object sender, ProxyWindowEventArgs e)
        {
            // Total size of data that was actually sent, usually zipped
            long dataLength = e.PayloadSize;
            // Total size of data that the user wants, e.g. unzipped actual content, 
            // includes http headers, frames headers, and more than one frame if not a normal document
            long webLength = e.UncompressedSize;

            // IN CASE OF DV1, WE DON'T KNOW THE UNCOMPRESSED WEBLENGTH, WHICH IS INDICATED BY CONTENT-LENGTH == -1
            // IN THIS CASE, WE CAN'T USE COMPRESSION PERCENTAGES, AND WILL JUST ASSUME THE DOWNLOAD WAS UNCOMPRESSED
            if (webLength == -1)
            {
                // A length of -1 means the uncompressed size is unknown, so the load is counted as
                // uncompressed. Equal lengths keep dataLength <= webLength true, so the savings
                // branch still records it, with no saving.
                webLength = dataLength;
            }
            else 
            {
                // We still want this data in kb.  This effect the calculation below if we didn't convert webLength to kb first
                webLength /= 1024;
            }

            
            // A translate load is counted only in its own total and never in the Wi-Fi or cellular
            // totals. Clearing the flag here ends translate mode for later navigating and progress
            // events.
            if (isTranslateRequest)
            {
                App.AppSettings.ds_TotalTranslateDataUsed += dataLength;
                isTranslateRequest = false;
            }
            else if (NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
            {
                App.AppSettings.ds_TotalWifiDataUsed += dataLength;

                // If the data is compressed, we record how much extra data we would've used if we weren't using the proxy
                if (dataLength <= webLength)
                {
                    App.AppSettings.ds_ContentServerWifiDataSent += webLength;
                }
            }
            else
            {
                App.AppSettings.ds_TotalCellularDataUsed += dataLength;

                if (dataLength <= webLength)
                {
                    // As in the Wi-Fi branch, the uncompressed size is counted only when it is not
                    // smaller than the size sent.
                    App.AppSettings.ds_ContentServerCellularDataSent += webLength;
                }
            }
        }


        public void ProxyWindowNavigatedEvent(object sender, ProxyWindowEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // Page completion, address panel, search-text selection and URL text are all
                // updated together on the UI thread.
                OnPageLoadCompleted(e);
                ReopenAddressPanel();

                // The text is selected in whichever control has focus, so the user can type over
                // it straight away.
                if (e.SelectSearchText)
                {
                    if (UniversalBar.EnterURLBoxFocused)
                    {
                        UniversalBar.SelectEnterURLTextBoxText();
                    }
                    else
                    {
                        UniversalBar.SelectSmartText();
                    }
                }

                DisplayUrlBarText();
            });

            // The start-page update runs at most once at a time. The updater is stored before its
            // thread starts, so later navigations see it as not null and skip this block.
            if (App.AppSettings.OTAStartpageEnableUpdate && !App.AppSettings.OTAStartpageUpdateCompleted && App.AppSettings.startpageUpdate == null)
            {
                App.AppSettings.startpageUpdate = new StartpageUpdater();
                Thread startpageThread = new Thread(App.AppSettings.startpageUpdate.updateStartpage);
                startpageThread.Start();
                App.AppSettings.OTAStartpageState = "started";
            }
            // These fields are cleared on the calling thread, which can happen before the
            // dispatched UI work above runs.
            isUserEnteredUrl = false;
            userEnteredUrl = string.Empty;
        }

        private void DisableMenuItem(string text)
        {
            // Menu items are matched by label text, and each change is applied to both menu sets
            // so they stay in step.
            pageMenuItems.Disable(text);
            baseMenuItems.Disable(text);
        }

        private void EnableMenuItem(string text)
        {
            pageMenuItems.Enable(text);
            baseMenuItems.Enable(text);
        }

        private void FeedsRetrieved(object sender, MagazineEventArgs e)
        {
            // Counts the feed's content length in whole kilobytes, rounded up. For example, 1025
            // bytes counts as 2.
            App.AppSettings.ds_TotalMagazineDataUsed += (long)Math.Ceiling((e.Feed.contentLength / 1024d));
            App.GetMagazineDBContext().SetMagazineProperties(e.Feed.url, (int)MAGAZINE_STATES.YES_RSS, -1, null);
            // The add-magazine menu item and the toast appear only when this feed is not already
            // stored for the site. The site address is removed from the in-progress set in either
            // case.
            if(!App.GetMagazineDBContext().GetMagazineRssIsDuplicate(e.Feed.url, e.Feed.rssUrl))
            {
                Dispatcher.BeginInvoke(() =>
                {
                    EnableMenuItem(Elvelix.Resources.Labels.MagazineAddMenuItemLabel);
                    if (App.AppSettings.EnableRssToast)
                    {
                        DoMagazineToast(e.Feed);
                    }
                });
            }
            rssCheckUrlsInProgress.Remove(e.Feed.url);
        }

        private void DoMagazineToast(RssFeed feed)
        {
            // The feed is stored as the popup's DataContext so that the tap handler and the
            // toast-timer handler can read it back.
            resetToastState(true);
            ToastMessageImage.Visibility = Visibility.Visible;
            ToastMessageMessage.Text = Elvelix.Resources.Labels.MagazineRssFoundToast;
            ToastMessagePopup.DataContext = feed;
            ToastMessagePopup.Tap += this.rssFoundToast_Tap;
            MessageSlideIn(ToastMessagePopup);
        }

        private void FeedsNotRetrieved(object sender, MagazineEventArgs e)
        {
            // A content length of -1 is logged as a bad address, with the feed title and site
            // address. The site is then marked as having no feed.
            if (e.ContentLength == -1)
            {
                AnalyticsUtils.LogEvent("Magazine received bad url", new Dictionary<string, string> { { "Request", e.Feed.title }, { "Respose", e.Feed.url } });
            }
            App.GetMagazineDBContext().SetMagazineProperties(e.Feed.url, (int)MAGAZINE_STATES.NO_RSS, -1, null);
            rssCheckUrlsInProgress.Remove(e.Feed.url);
        }

        private void toastTimerRemoveRss(object s, EventArgs e)
        {
            ToastMessagePopup.Tap -= this.rssFoundToast_Tap;
            // Relies on DoMagazineToast having stored an RssFeed as the popup's DataContext; any
            // other value makes this cast throw.
            rssCheckUrlsInProgress.Remove(((RssFeed)ToastMessagePopup.DataContext).url);
        }

        private void rssFoundToast_Tap(object sender, EventArgs e)
        {
            // The tap handler is removed first, so one toast cannot start the add flow twice.
            ToastMessagePopup.Tap -= this.rssFoundToast_Tap;
            Border clickedControl = sender as Border;
            RssFeed feed = (RssFeed)clickedControl.DataContext;
            // A feed with no feed address does nothing. The Uri constructor below needs a
            // non-blank address.
            if(String.IsNullOrWhiteSpace(feed.rssUrl))
                return;

            Uri url = new Uri(feed.rssUrl);
            string toHost = url.Host;
            // A host that starts with "rss." loses those four characters before it is shown to the
            // user.
            if (toHost.StartsWith("rss."))
            {
                toHost = toHost.Substring(4);
            }
            // Cancelling marks the site as refused and releases it from the in-progress set, and
            // no feed is fetched.
            if (MessageBoxResult.Cancel == MessageBox.Show(Elvelix.Resources.Labels.MagazineMessageBeginning + " " +
                toHost + " " + Elvelix.Resources.Labels.MagazineMessageEnd,
                Elvelix.Resources.Labels.MagazineMessageTitle, MessageBoxButton.OKCancel))
            {
                App.GetMagazineDBContext().SetMagazineProperties(feed.url, (int)MAGAZINE_STATES.REFUSED, -1, null);
                rssCheckUrlsInProgress.Remove(feed.url);
                return;
            }

            AnalyticsUtils.LogEvent("Magazine Tile Added From Toast", null);

            Dispatcher.BeginInvoke(() =>
        {
            DisableMenuItem(Elvelix.Resources.Labels.MagazineAddMenuItemLabel);
        });
            // Fetches the feed on a new thread, using the stored device id and host settings. The
            // results go to addRss.
            MagazineNetworkTransport magTransport = new MagazineNetworkTransport(feed.url, MagazineNetworkTransport.RETRIEVE_FEED, App.GetConnectionManager());
            magTransport.DeviceId = App.AppSettings.AcaDeviceId;
            magTransport.NwtServerTcp = new System.Net.DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspRequestPort);
            magTransport.FeedsRetrieved += this.addRss;
            new System.Threading.Thread(magTransport.TryRetrieveFeeds).Start();
        }

        private void addRss(object sender, MagazineEventArgs e)
        {
            // A feed is stored only when it has items and is not a duplicate. Otherwise the
            // attempt is logged as a duplicate.
            if (null != e.Feed.items && false == App.GetMagazineDBContext().GetMagazineRssIsDuplicate(e.Feed.url, e.Feed.rssUrl))
            {
                if(App.AppSettings.EnableMagazineTimestampDisplay)
                {
                    // With timestamp display on, the current local time is put in front of the
                    // first item's title.
                    e.Feed.items[0].title = DateTime.Now.ToString() + " " + e.Feed.items[0].title;
                }
                App.rssRequiresRefresh = true;
                string imagePath = null;
                if (null != e.Feed.items[0].image)
                {
                    // The first item's image comes as Base64 and is written to storage. After a failed
                    // write the tile uses the bundled default picture.
                    byte[] imageBytes = System.Convert.FromBase64String(e.Feed.items[0].image);
                    // The tile image path is derived from the feed address. Without a first-item
                    // image, the bundled default tile image is used.
                    imagePath = MagazineUtils.GetMagazineFirstTileImageFilePath(e.Feed.rssUrl);
                    try
                    {
                        IsolatedStorageUtils.StoreFile(imagePath, imageBytes);
                    }
                    catch
                    {
                        imagePath = "Images/Tiles/rssTile.png";
                    }
                }
                else
                {
                    imagePath = "Images/Tiles/rssTile.png";
                }
                String directory = MagazineUtils.GetMagazineDirectory(e.Feed.rssUrl);
                String contentLocation = directory + "content";
                // Feed content is saved to the feed's directory plus "content". The stored item
                // location joins "rss:", the site address, "content:" and that path.
                MagazineUtils.StoreMagazineContent(e.Feed, contentLocation);
                // Marks the site as confirmed with its feed address, adds the magazine tile and
                // turns off the magazine pivot tip.
                App.GetMagazineDBContext().SetMagazineProperties(e.Feed.url, (int)MAGAZINE_STATES.CONFIRMED, -1, e.Feed.rssUrl);
                App.GetMagazineDBContext().AddRssItem(e.Feed.title, "rss:" + e.Feed.url + "content:" + contentLocation, imagePath, e.Feed.url, e.Feed.rssUrl);
                App.AppSettings.ShowMagazinePivotTip = false;
            }
            else
            {
                AnalyticsUtils.LogEvent("Magazine added duplicate", new Dictionary<string, string> { { "Site url", e.Feed.url }, { "Feed url", e.Feed.rssUrl } });
            }
            // The site address leaves the in-progress set whether or not the feed was added.
            rssCheckUrlsInProgress.Remove(e.Feed.url);
        }

        public void ProxyWindowNavigationFailedEvent(object sender, ProxyWindowEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // With no server message, the status code picks a localized text. For example,
                // status "404" looks up "HttpStatus404", and a missing key falls back to the
                // generic HTTP error text.
                if (string.IsNullOrEmpty(e.ResponseErrorMessage))
                {
                    String errorStatus = "HttpStatus" + e.ResponseStatusString;
                    if(HTTPERRORSTATUSDICTIONARY.ContainsKey(errorStatus))
                        ErrorDescription.Text = HTTPERRORSTATUSDICTIONARY[errorStatus];
                    else
                        ErrorDescription.Text = Elvelix.Resources.Labels.HttpGenericErrorMessage;
                }
                else
                {
                    ErrorDescription.Text = e.ResponseErrorMessage;
                }
                ErrorMessagePanel.Visibility = Visibility.Visible;

                String linkErrorURL = "";
                // When a content location exists, only the text after "://" is kept. For a
                // location whose "://" begins at index 4, the substring starts at index 7.
                if (!String.IsNullOrEmpty(e.ContentLocation))
                    linkErrorURL = e.ContentLocation.Substring(e.ContentLocation.IndexOf("://") + 3);
                else
                    linkErrorURL = this.UniversalBar.GetEnterURLTextBox().Text;
                // The full address is kept in application state before it is shortened for
                // display. The 409 log below reads it from there.
                PhoneApplicationService.Current.State["CurrentPageErrorURL"] = linkErrorURL;
                // Addresses longer than 20 characters show their first 20 characters plus "...".
                // An address of exactly 20 characters is shown unchanged.
                if(linkErrorURL.Length > 20)
                    linkErrorURL = linkErrorURL.Substring(0, 20) + "...";
                ErrorSearchSiteLocationBlock.Text = linkErrorURL;

                ErrorMessageScrollPanel.ScrollToVerticalOffset(0);

                // The status picks the recovery links: reload only for 401, 409, 500, 503 and 504,
                // search only for 403 and 404, and both for any other status.
                switch (e.ResponseStatusString)
                {
                    // Error 401 - Unauthorized
                    // The request requires user authentication or, if the request included authorization 
                    // credentials, then the server is denying access for the credentials provided.
                    case "401":
                    // Error 409 - Conflict
                    // Indicates that the request could not be completed due to some conflict detected by 
                    // the server.
                    case "409":
                    // Error 500 - Internal server error
                    // An unexpected condition was encountered when processing the request.
                    case "500":
                    // Error 503 - Service unavailable
                    case "503":
                    // Error 504 - Gateway timeout
                    // The server did not respond within the configured timeout value.
                    case "504":
                        ErrorReloadLinkGrid.Visibility = Visibility.Visible;
                        ErrorSearchLinkGrid.Visibility = Visibility.Collapsed;
                        break;
                    // Error 403 - Forbidden
                    // The server understood the request, but is refusing to fulfill it. Authorization will 
                    // not help and the request SHOULD NOT be repeated
                    case "403":
                    // Error 404 - Not found
                    // The server has not found anything matching the Request-URI. No indication is given of 
                    // whether the condition is temporary or permanent.
                    case "404":
                        ErrorReloadLinkGrid.Visibility = Visibility.Collapsed;
                        ErrorSearchLinkGrid.Visibility = Visibility.Visible;
                        break;
                    default:
                        ErrorReloadLinkGrid.Visibility = Visibility.Visible;
                        ErrorSearchLinkGrid.Visibility = Visibility.Visible;
                        break;
                }

                // After a failure, the refresh button replaces the stop button. Translate, save
                // offline, share and pin stay off until they are turned back on.
                this.UniversalBar.ShowRefreshButton();
                    
                DisableMenuItem(Elvelix.Resources.Labels.TranslatePage);
                DisableMenuItem(Elvelix.Resources.Labels.SaveOfflineMenuItemLabel);
                DisableMenuItem(Elvelix.Resources.Labels.ShareAppBarLabel);
                DisableMenuItem(Elvelix.Resources.Labels.PinToStartMenuItemLabel);
                UrlProgressBar_Hide();
            if (e.ResponseStatusString == "409")
            {
                String timestamp;
                // DateTime ticks are 100 nanoseconds, so dividing by 10000 gives milliseconds
                // since the start of the DateTime range, in UTC.
                long UTCStamp = (DateTime.Now.ToUniversalTime().Ticks / 10000);
                timestamp = UTCStamp.ToString();
                AnalyticsUtils.LogEvent("Possible CPC Error", new Dictionary<string, string> { { "Url", PhoneApplicationService.Current.State["CurrentPageErrorURL"].ToString() }, { "Timestamp", timestamp } });
            }
            });
        }

        // DV2 Popup Dialog related events
        public void ProxyWindowJavaScriptAlertEvent(object sender, ProxyWindowEventArgs e)
        {
            // The address is stored before dispatch, so the Yes handler can reload that same
            // request with the reply body.
            originalRequestedURL = e.ContentLocation;
            Dispatcher.BeginInvoke(() =>
            {
                // An alert has no title line; its message comes from the event's Title.
                PopupAlertPanelTitle.Text = string.Empty;
                PopupAlertPanelMessage.Text = e.Title;
                ShowPopupPanel("alert");
            });
        }

        public void PopupAlertPanelYes_Click(object sender, RoutedEventArgs e)
        {
            // Each popup answer is sent by setting a post body on the proxy window and then
            // reloading the stored address.
            String postbody = "OK";
            App.ProxyWindow.setPostBody(postbody);
            WebBrowser_LoadPage(originalRequestedURL);
            HidePopupPanel();
        }

        public void ProxyWindowJavaScriptPromptEvent(object sender, ProxyWindowEventArgs e)
        {
            Dispatcher.BeginInvoke(() =>
            {
                // The prompt handler stores the address inside the dispatched delegate, unlike the
                // alert and confirm handlers.
                originalRequestedURL = e.ContentLocation;
                PopupPromptPanelTitle.Text = Elvelix.Resources.Labels.PromptMessageBoxTitle;
                PopupPromptPanelMessage.Text = e.Title;
                ShowPopupPanel("prompt");
            });
        }

        public void PopupPromptPanelYes_Click(object sender, RoutedEventArgs e)
        {
            // The typed text follows "OK=". For example, typing abc sends "OK=abc".
            String postbody = "OK=" + PromptTextBox.Text;
            App.ProxyWindow.setPostBody(postbody);
            WebBrowser_LoadPage(originalRequestedURL);
            HidePopupPanel();
        }

        public void PopupPromptPanelNo_Click(object sender, RoutedEventArgs e)
        {
            HidePopupPanel();
            // Declining a prompt does not reload; the proxy window resets its pending prompt
            // response instead.
            App.ProxyWindow.resetPromptResponse("JSPrompt");
        }

        public void ProxyWindowJavaScriptConfirmEvent(object sender, ProxyWindowEventArgs e)
        {
            originalRequestedURL = e.ContentLocation;
            Dispatcher.BeginInvoke(() =>
            {
                PopupConfirmPanelTitle.Text = string.Empty;
                PopupConfirmPanelMessage.Text = e.Title;
                ShowPopupPanel("confirm");
            });
        }

        public void PopupConfirmPanelYes_Click(object sender, RoutedEventArgs e)
        {
            String postbody = "OK";
            App.ProxyWindow.setPostBody(postbody);
            WebBrowser_LoadPage(originalRequestedURL);
            HidePopupPanel();
        }

        public void PopupConfirmPanelNo_Click(object sender, RoutedEventArgs e)
        {
            // Cancel is sent back as a reply and reloads the page, unlike the prompt and auth No
            // buttons.
            String postbody = "Cancel";
            App.ProxyWindow.setPostBody(postbody);
            WebBrowser_LoadPage(originalRequestedURL);
            HidePopupPanel();
        }

        public void ProxyWindowBasicAuthEvent(object sender, ProxyWindowEventArgs e)
        {
            originalRequestedURL = e.ContentLocation;
            Dispatcher.BeginInvoke(() =>
            {
                ShowPopupPanel("auth");
            });
        }

        public void BasicAuthPanelYes_Click(object sender, RoutedEventArgs e)
        {
            // Credentials are joined as user name, a colon and password, then sent through the
            // basic-auth body setter.
            string postbody = BasicAuthUname.Text + ":" + BasicAuthPass.Password;
            App.ProxyWindow.setBasicAuthPostBody(postbody);
            HidePopupPanel();
            WebBrowser_LoadPage(originalRequestedURL);
        }

        public void BasicAuthPanelNo_Click(object sender, RoutedEventArgs e)
        {
            // Declining authentication only resets the pending basic-auth response; no request is
            // sent again.
            HidePopupPanel();
            App.ProxyWindow.resetPromptResponse("BasicAuth");
        }

        public void ProxyWindowJavaScriptConfirmBadCertificateEvent(object sender, ProxyWindowEventArgs e)
        {
            originalRequestedURL = e.ContentLocation;
            Dispatcher.BeginInvoke(() =>
            {
                // The bad-certificate panel only opens here. Its Continue and Go Back links decide
                // what happens next.
                ShowPopupPanel("confirmBadCertificate");
            });
        }
        public void BadCertGoBackLink_Tap(object sender, RoutedEventArgs e)
        {
            ProcessBadCertGoBack();
        }
        private void ProcessBadCertGoBack()
        {
            HidePopupPanel();
            UniversalBar.DisplayRequestButtons();
            App.ProxyWindow.resetPromptResponse("BadCert");
            // With a current window id other than -1 and history to go back to, the URL bar shows
            // the current location. An empty location leaves the page instead. Any other location
            // is put back into the URL bar.
            if (Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]) != -1 && App.ProxyWindow.CanGoBack())
                UniversalBar.UpdateURLBarText(App.ProxyWindow.GetContentLocation());
            else if("".Equals(App.ProxyWindow.GetContentLocation()))
            {
                NavigationService.GoBack(); // End the user at the root "Enter URL" page
            }
            else
            {
                UniversalBar.UpdateURLBarText(App.ProxyWindow.GetContentLocation());
            }
        }
        public void BadCertContinueLink_Tap(object sender, RoutedEventArgs e)
        {
            // Continuing past the certificate warning resends the stored request with the body
            // "Ok".
            String postbody = "Ok";
            App.ProxyWindow.setPostBody(postbody);
            WebBrowser_LoadPage(originalRequestedURL);
            HidePopupPanel();
        }

        public void ProxyWindowNewDeviceIdEvent(object sender, ProxyWindowEventArgs e)
        {
            // Copies the device id the proxy window now holds into app settings; the next handler
            // does the same for the device key.
            App.AppSettings.AcaDeviceId = App.ProxyWindow.DeviceId;
        }

        public void ProxyWindowNewDeviceKeyEvent(object sender, ProxyWindowEventArgs e)
        {
            App.AppSettings.AcaDeviceKey = App.ProxyWindow.DeviceKey;
        }
    }
}
