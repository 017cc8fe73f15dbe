/*
 * Binds the browser page's named XAML controls and reacts when the proxy window finishes loading a
 * page. OnPageLoadCompleted enables the page menu items, records the visit in the visited list,
 * history and phone application state, and persists database changes. Then, unless the load is a
 * translation, it updates per-URL magazine counters and may start a background feed check or show
 * a feed toast. It ends by saving a thumbnail for hosts that CheckIsMostVisited accepts and
 * pushing the current tab. The rssCheckUrlsInProgress list keeps a URL from being checked again
 * while an earlier check is still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Nokia.Browsing.Services.Controls.Elvelix;
using Nokia.Browsing.Services.Controls.Elvelix.Nwt;
using Elvelix.Models;
using Elvelix.Resources;
using Elvelix.Utilities;


namespace Elvelix.Views
{
    public partial class WebBrowserPage : PhoneApplicationPage
    {

        #region Public structs

        /// <summary>
        /// Because Offset is a struct, assignment copies it, so changing Value on a copy leaves the
        /// original unchanged.
        /// </summary>
        public struct Offset
        {
            public double Value { get; set; }
            public TranslateTransform Transform { get; set; }
        };
        #endregion

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            global::System.Windows.Application.LoadComponent(this, new System.Uri("/Elvelix;component/Views/WebBrowserPage.xaml", System.UriKind.Relative));
LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
ContentPanel = ((System.Windows.Controls.Grid)(this.FindName("ContentPanel")));
MultiTabTitle = ((System.Windows.Controls.TextBlock)(this.FindName("MultiTabTitle")));
AddNewWindowIndicator = ((System.Windows.Controls.Border)(this.FindName("AddNewWindowIndicator")));
AddNewWindowLabelBorder = ((System.Windows.Controls.Border)(this.FindName("AddNewWindowLabelBorder")));
AddNewWindowLabel = ((System.Windows.Controls.TextBlock)(this.FindName("AddNewWindowLabel")));
FirstWindowThumbnail = ((System.Windows.Controls.Image)(this.FindName("FirstWindowThumbnail")));
SecondWindowThumbnail = ((System.Windows.Controls.Image)(this.FindName("SecondWindowThumbnail")));
ThirdWindowThumbnail = ((System.Windows.Controls.Image)(this.FindName("ThirdWindowThumbnail")));
FourthWindowThumbnail = ((System.Windows.Controls.Image)(this.FindName("FourthWindowThumbnail")));
FifthWindowThumbnail = ((System.Windows.Controls.Image)(this.FindName("FifthWindowThumbnail")));
SixthWindowThumbnail = ((System.Windows.Controls.Image)(this.FindName("SixthWindowThumbnail")));
CloseFirstTabButton = ((System.Windows.Controls.Image)(this.FindName("CloseFirstTabButton")));
CloseSecondTabButton = ((System.Windows.Controls.Image)(this.FindName("CloseSecondTabButton")));
CloseThirdTabButton = ((System.Windows.Controls.Image)(this.FindName("CloseThirdTabButton")));
CloseFourthTabButton = ((System.Windows.Controls.Image)(this.FindName("CloseFourthTabButton")));
CloseFifthTabButton = ((System.Windows.Controls.Image)(this.FindName("CloseFifthTabButton")));
CloseSixthTabButton = ((System.Windows.Controls.Image)(this.FindName("CloseSixthTabButton")));
LandscapeCloseFirstTabButton = ((System.Windows.Controls.Image)(this.FindName("LandscapeCloseFirstTabButton")));
LandscapeCloseSecondTabButton = ((System.Windows.Controls.Image)(this.FindName("LandscapeCloseSecondTabButton")));
LandscapeCloseThirdTabButton = ((System.Windows.Controls.Image)(this.FindName("LandscapeCloseThirdTabButton")));
LandscapeCloseFourthTabButton = ((System.Windows.Controls.Image)(this.FindName("LandscapeCloseFourthTabButton")));
LandscapeCloseFifthTabButton = ((System.Windows.Controls.Image)(this.FindName("LandscapeCloseFifthTabButton")));
LandscapeCloseSixthTabButton = ((System.Windows.Controls.Image)(this.FindName("LandscapeCloseSixthTabButton")));
CloseFirstTabBorder = ((System.Windows.Controls.Border)(this.FindName("CloseFirstTabBorder")));
CloseFirstTabLabel = ((System.Windows.Controls.TextBlock)(this.FindName("CloseFirstTabLabel")));
CloseSecondTabBorder = ((System.Windows.Controls.Border)(this.FindName("CloseSecondTabBorder")));
CloseSecondTabLabel = ((System.Windows.Controls.TextBlock)(this.FindName("CloseSecondTabLabel")));
CloseThirdTabBorder = ((System.Windows.Controls.Border)(this.FindName("CloseThirdTabBorder")));
CloseThirdTabLabel = ((System.Windows.Controls.TextBlock)(this.FindName("CloseThirdTabLabel")));
CloseFourthTabBorder = ((System.Windows.Controls.Border)(this.FindName("CloseFourthTabBorder")));
CloseFourthTabLabel = ((System.Windows.Controls.TextBlock)(this.FindName("CloseFourthTabLabel")));
CloseFifthTabBorder = ((System.Windows.Controls.Border)(this.FindName("CloseFifthTabBorder")));
CloseFifthTabLabel = ((System.Windows.Controls.TextBlock)(this.FindName("CloseFifthTabLabel")));
CloseSixthTabBorder = ((System.Windows.Controls.Border)(this.FindName("CloseSixthTabBorder")));
CloseSixthTabLabel = ((System.Windows.Controls.TextBlock)(this.FindName("CloseSixthTabLabel")));
LandscapeCloseFirstTabBorder = ((System.Windows.Controls.Border)(this.FindName("LandscapeCloseFirstTabBorder")));
LandscapeCloseFirstTabLabel = ((System.Windows.Controls.TextBlock)(this.FindName("LandscapeCloseFirstTabLabel")));
LandscapeCloseSecondTabBorder = ((System.Windows.Controls.Border)(this.FindName("LandscapeCloseSecondTabBorder")));
LandscapeCloseSecondTabLabel = ((System.Windows.Controls.TextBlock)(this.FindName("LandscapeCloseSecondTabLabel")));
LandscapeCloseThirdTabBorder = ((System.Windows.Controls.Border)(this.FindName("LandscapeCloseThirdTabBorder")));
LandscapeCloseThirdTabLabel = ((System.Windows.Controls.TextBlock)(this.FindName("LandscapeCloseThirdTabLabel")));
LandscapeCloseFourthTabBorder = ((System.Windows.Controls.Border)(this.FindName("LandscapeCloseFourthTabBorder")));
LandscapeCloseFourthTabLabel = ((System.Windows.Controls.TextBlock)(this.FindName("LandscapeCloseFourthTabLabel")));
LandscapeCloseFifthTabBorder = ((System.Windows.Controls.Border)(this.FindName("LandscapeCloseFifthTabBorder")));
LandscapeCloseFifthTabLabel = ((System.Windows.Controls.TextBlock)(this.FindName("LandscapeCloseFifthTabLabel")));
LandscapeCloseSixthTabBorder = ((System.Windows.Controls.Border)(this.FindName("LandscapeCloseSixthTabBorder")));
LandscapeCloseSixthTabLabel = ((System.Windows.Controls.TextBlock)(this.FindName("LandscapeCloseSixthTabLabel")));
WindowsLiveLoginCover = ((System.Windows.Controls.Grid)(this.FindName("WindowsLiveLoginCover")));
WindowsLiveLoginBanner = ((System.Windows.Controls.TextBlock)(this.FindName("WindowsLiveLoginBanner")));
WindowsLiveLoginCircle = ((System.Windows.Controls.Image)(this.FindName("WindowsLiveLoginCircle")));
WindowsLiveLoginCancel = ((System.Windows.Controls.Image)(this.FindName("WindowsLiveLoginCancel")));
WindowsLiveLoginProgressBar = ((Microsoft.Phone.Controls.PerformanceProgressBar)(this.FindName("WindowsLiveLoginProgressBar")));
webBrowserWLLogin = ((Microsoft.Phone.Controls.WebBrowser)(this.FindName("webBrowserWLLogin")));
ToastMessagePopup = ((System.Windows.Controls.Border)(this.FindName("ToastMessagePopup")));
ToastMessageImage = ((System.Windows.Controls.Image)(this.FindName("ToastMessageImage")));
ToastMessageMessage = ((System.Windows.Controls.TextBlock)(this.FindName("ToastMessageMessage")));
ErrorMessagePanel = ((System.Windows.Controls.Border)(this.FindName("ErrorMessagePanel")));
ErrorMessageScrollPanel = ((System.Windows.Controls.ScrollViewer)(this.FindName("ErrorMessageScrollPanel")));
ErrorReloadLinkGrid = ((System.Windows.Controls.Grid)(this.FindName("ErrorReloadLinkGrid")));
ErrorReloadTextBlock = ((System.Windows.Controls.TextBlock)(this.FindName("ErrorReloadTextBlock")));
ErrorSearchLinkGrid = ((System.Windows.Controls.Grid)(this.FindName("ErrorSearchLinkGrid")));
ErrorSearchTextBlock = ((System.Windows.Controls.TextBlock)(this.FindName("ErrorSearchTextBlock")));
ErrorSearchSiteLocationBlock = ((System.Windows.Controls.TextBlock)(this.FindName("ErrorSearchSiteLocationBlock")));
ErrorDescription = ((System.Windows.Controls.TextBlock)(this.FindName("ErrorDescription")));
this.UniversalBar = ((UniversalBar.UniversalBar)(this.FindName("UniversalBar")));
DownloadDecision = ((System.Windows.Controls.Grid)(this.FindName("DownloadDecision")));
DownloadDecisionPanel = ((System.Windows.Controls.Grid)(this.FindName("DownloadDecisionPanel")));
DownloadFilename = ((System.Windows.Controls.TextBlock)(this.FindName("DownloadFilename")));
DownloadPageId = ((System.Windows.Controls.TextBlock)(this.FindName("DownloadPageId")));
DownloadContentLocation = ((System.Windows.Controls.TextBlock)(this.FindName("DownloadContentLocation")));
DownloadToSkydriveButton = ((System.Windows.Controls.Button)(this.FindName("DownloadToSkydriveButton")));
TranslatePanel = ((System.Windows.Controls.Border)(this.FindName("TranslatePanel")));
TranslateLanguageList = ((System.Windows.Controls.Grid)(this.FindName("TranslateLanguageList")));
TranslatePanelListLabel = ((System.Windows.Controls.TextBlock)(this.FindName("TranslatePanelListLabel")));
TranslateItemsListbox = ((System.Windows.Controls.ListBox)(this.FindName("TranslateItemsListbox")));
TranslatePanelService = ((System.Windows.Controls.TextBlock)(this.FindName("TranslatePanelService")));
TranslateProgress = ((System.Windows.Controls.Grid)(this.FindName("TranslateProgress")));
Popups = ((System.Windows.Controls.Grid)(this.FindName("Popups")));
PopupAlertPanel = ((System.Windows.Controls.Grid)(this.FindName("PopupAlertPanel")));
PopupAlertPanelTitle = ((System.Windows.Controls.TextBlock)(this.FindName("PopupAlertPanelTitle")));
PopupAlertPanelMessage = ((System.Windows.Controls.TextBlock)(this.FindName("PopupAlertPanelMessage")));
PopupAlertPanelYes = ((System.Windows.Controls.Button)(this.FindName("PopupAlertPanelYes")));
PopupConfirmPanel = ((System.Windows.Controls.Grid)(this.FindName("PopupConfirmPanel")));
PopupConfirmPanelTitle = ((System.Windows.Controls.TextBlock)(this.FindName("PopupConfirmPanelTitle")));
PopupConfirmPanelMessage = ((System.Windows.Controls.TextBlock)(this.FindName("PopupConfirmPanelMessage")));
PopupConfirmPanelYes = ((System.Windows.Controls.Button)(this.FindName("PopupConfirmPanelYes")));
PopupConfirmPanelNo = ((System.Windows.Controls.Button)(this.FindName("PopupConfirmPanelNo")));
PopupPromptPanel = ((System.Windows.Controls.Grid)(this.FindName("PopupPromptPanel")));
PopupPromptPanelTitle = ((System.Windows.Controls.TextBlock)(this.FindName("PopupPromptPanelTitle")));
PopupPromptPanelMessage = ((System.Windows.Controls.TextBlock)(this.FindName("PopupPromptPanelMessage")));
PromptTextBox = ((System.Windows.Controls.TextBox)(this.FindName("PromptTextBox")));
PopupPromptPanelYes = ((System.Windows.Controls.Button)(this.FindName("PopupPromptPanelYes")));
PopupPromptPanelNo = ((System.Windows.Controls.Button)(this.FindName("PopupPromptPanelNo")));
BasicAuthPanel = ((System.Windows.Controls.Grid)(this.FindName("BasicAuthPanel")));
BasicAuthPanelTitle = ((System.Windows.Controls.TextBlock)(this.FindName("BasicAuthPanelTitle")));
BasicAuthPanelUnameMessage = ((System.Windows.Controls.TextBlock)(this.FindName("BasicAuthPanelUnameMessage")));
BasicAuthUname = ((System.Windows.Controls.TextBox)(this.FindName("BasicAuthUname")));
BasicAuthPanelPassMessage = ((System.Windows.Controls.TextBlock)(this.FindName("BasicAuthPanelPassMessage")));
BasicAuthPass = ((System.Windows.Controls.PasswordBox)(this.FindName("BasicAuthPass")));
BasicAuthPanelYes = ((System.Windows.Controls.Button)(this.FindName("BasicAuthPanelYes")));
BasicAuthPanelNo = ((System.Windows.Controls.Button)(this.FindName("BasicAuthPanelNo")));
PopupConfirmBadCertificatePanel = ((System.Windows.Controls.ScrollViewer)(this.FindName("PopupConfirmBadCertificatePanel")));
BadCertParagraphOne = ((System.Windows.Controls.TextBlock)(this.FindName("BadCertParagraphOne")));
BadCertParagraphTwo = ((System.Windows.Controls.TextBlock)(this.FindName("BadCertParagraphTwo")));
BadCertParagraphThree = ((System.Windows.Controls.TextBlock)(this.FindName("BadCertParagraphThree")));
GoBackLink = ((System.Windows.Controls.TextBlock)(this.FindName("GoBackLink")));
ContinueLink = ((System.Windows.Controls.TextBlock)(this.FindName("ContinueLink")));
PopupBlackout = ((System.Windows.Shapes.Rectangle)(this.FindName("PopupBlackout")));
SecureRequestPanel = ((System.Windows.Controls.Border)(this.FindName("SecureRequestPanel")));
        }

        /// <summary>
        /// e.ContentLocation must be an absolute URI, because it is parsed with new Uri, which
        /// throws on a relative or malformed string.
        /// </summary>
        void OnPageLoadCompleted(ProxyWindowEventArgs e)
        {
            if (!App.ProxyWindow.isOfflinePage())
                EnableMenuItem(Labels.SaveOfflineMenuItemLabel);
            EnableMenuItem(Labels.TranslatePage);
            EnableMenuItem(Labels.ShareAppBarLabel);
            EnableMenuItem(Labels.PinToStartMenuItemLabel);
            if (!isTranslateRequest) ShowMultiWindowButton();
            UrlProgressBar_Hide();
            TranslatePanel.Visibility = System.Windows.Visibility.Collapsed;

            Uri location = new Uri(e.ContentLocation);
            AddToVisited(e.Title, location.Host, location.Host);
            AddHistoryItem(e.ContentLocation, e.Title);
            // PhoneApplicationService state keeps the current URL and title across deactivation
            // while the app stays alive.
            PhoneApplicationService.Current.State["CurrentURL"] = e.ContentLocation;
            PhoneApplicationService.Current.State["CurrentTitle"] = e.Title;

            // The 2000 ms full-screen timer starts only outside tab view, when not already full
            // screen, when no timer is pending and when the URL box has a nonzero left margin. The
            // null check keeps a second timer from starting.
            if (!viewingTabs && !UniversalBar.IsFullScreen() && fullscreenVisibilityTimer == null)
            {
                if (UniversalBar.GetEnterURLTextBox().Margin.Left != 0)
                    StartFullScreenVisibilityTimer(2000);
            }
            persistDBChanges();

            if (!isTranslateRequest)
            {
                App.visitedRequiresRefresh = true;
                // A pending magazine URL is used only once. The request is flagged and the field
                // is cleared so the next load does not repeat it.
                if (!string.IsNullOrEmpty(magazineUrl))
                {
                    App.ProxyWindow.SetMagazineRequest();
                    magazineUrl = string.Empty;
                }

                int magazineState, visitCount;
                bool hasMagazineProperties = App.GetMagazineDBContext().GetMagazineProperties(e.ContentLocation, out magazineState, out visitCount);
                RssItem[] rssItems;
                App.GetMagazineDBContext().GetAllRssItems(out rssItems, "descending", "itemId");
                // The feed counts as saved when a stored item URL starts with "rss:" plus this
                // page's address.
                bool isFeedSaved = rssItems.AsQueryable().Where(item => item.Url.StartsWith("rss:" + e.ContentLocation)).Count() >= 1;

                // States 1 and 3 enable the add-to-magazine item, and any other value disables it.
                if (magazineState == 1 || magazineState == 3)
                    EnableMenuItem(Labels.MagazineAddMenuItemLabel);
                else
                    DisableMenuItem(Labels.MagazineAddMenuItemLabel);

                string rssCheckUrl = e.ContentLocation;
                // Counters change only for a URL that has stored properties, has no saved feed and
                // has no check running. Adding the URL to rssCheckUrlsInProgress blocks re-entry
                // until a branch removes it.
                if (hasMagazineProperties && !isFeedSaved && !rssCheckUrlsInProgress.Contains(rssCheckUrl))
                {
                    rssCheckUrlsInProgress.Add(rssCheckUrl);
                    // For example, visitCount 2 with state 1 becomes state 3 and count 3.
                    // Otherwise, visitCount 29 gives (29+1)%30 == 0, so the state resets to 0 and
                    // the count to 1. Any other case increments the count and writes -1 as the
                    // state, while the local magazineState keeps the value that was read.
                    if (visitCount >= 2 && magazineState == 1)
                    {
                        magazineState = 3;
                        visitCount++;
                        App.GetMagazineDBContext().SetMagazineProperties(rssCheckUrl, magazineState, visitCount, null);
                    }
                    else if ((visitCount + 1) % 30 == 0)
                    {
                        magazineState = 0;
                        visitCount = 1;
                        App.GetMagazineDBContext().SetMagazineProperties(rssCheckUrl, magazineState, visitCount, null);
                    }
                    else
                    {
                        visitCount++;
                        App.GetMagazineDBContext().SetMagazineProperties(rssCheckUrl, -1, visitCount, null);
                    }

                    // State 3 needs no further check, so the URL is released at once.
                    if (magazineState == 3)
                    {
                        rssCheckUrlsInProgress.Remove(rssCheckUrl);
                    }
                    else
                    {
                        UniversalBar.GetMenuItems().ItemsSource = pageMenuItems;
                        // For state 0 on a domain that is not blacklisted, the feed check runs on
                        // a new thread. Both result handlers are attached before the thread
                        // starts.
                        if (magazineState == 0 && visitCount >= 1 && App.AppSettings.magazineDomainBlackList.CheckItem(e.ContentLocation) != BWList.CheckItemResult.Blacklisted)
                        {
                            MagazineNetworkTransport transport = new MagazineNetworkTransport(rssCheckUrl, 1, App.GetConnectionManager());
                            transport.DeviceId = App.AppSettings.AcaDeviceId;
                            transport.NwtServerTcp = new DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspRequestPort);
                            transport.FeedsRetrieved += new MagazineNetworkTransport.MagazineEventHandler(FeedsRetrieved);
                            transport.FeedNotRetrieved += new MagazineNetworkTransport.MagazineEventHandler(FeedsNotRetrieved);
                            new Thread(new ThreadStart(transport.CheckFeedsExist)).Start();
                        }
                        else if (magazineState == 1 && App.AppSettings.EnableRssToast)
                        {
                            // BeginInvoke queues the toast on the UI thread. The lambda captures
                            // rssCheckUrl and e and builds a one-item feed whose only item title
                            // is the URL.
                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                ToastMessageMessage.Text = Labels.MagazineRssFoundToast;
                                MessageSlideIn(ToastMessagePopup);
                                RssFeedItem[] feedItems = new RssFeedItem[] { new RssFeedItem() { title = rssCheckUrl } };
                                DoMagazineToast(new RssFeed() { url = rssCheckUrl, rssUrl = rssCheckUrl, title = e.Title, items = feedItems });
                            });
                        }
                        else
                        {
                            rssCheckUrlsInProgress.Remove(rssCheckUrl);
                        }
                    }
                }
            }

            string host = new Uri(e.ContentLocation).Host;
            // The 320 thumbnail is taken on every load, including translations, but it is stored
            // only when CheckIsMostVisited(host) holds.
            BitmapImage thumbnail = App.ProxyWindow.Thumbnail(320);
            if (CheckIsMostVisited(host))
            {
                IsolatedStorageUtils.CreateFolder("quicklinks");
                // The host is turned into a valid file name under quicklinks/ with a .jpg
                // extension, then truncated and made unique. The folder is created first so the
                // save has a target.
                string thumbnailFile = IsolatedStorageUtils.TruncateAndMakeUniqueFileName("quicklinks/" + IsolatedStorageUtils.TextToValidFileName(host) + ".jpg", false);
                ImageUtils.SaveImage(thumbnail, thumbnailFile, false);
                App.GetDBContext().AddVisitedItemThumbnail(thumbnailFile, host);
            }
            // Pushing the tab comes after all the bookkeeping, for translate requests as well.
            App.ProxyWindow.PushCurrentTab();
        }

        #region "Displaying Toast Messages"

        private void ShowToastMessageSaveSuccessful()
        {
            resetToastState(true);
            ToastMessageMessage.Text = Labels.PageSavedToast;
            MessageSlideIn(ToastMessagePopup);
        }

        private void DisableMagazineAdd()
        {
            DisableMenuItem(Labels.MagazineAddMenuItemLabel);
        }

        private void DisableMagazineRemove()
        {
            DisableMenuItem(Labels.MagazineAddMenuItemLabel);
        }
        #endregion
    }
}
