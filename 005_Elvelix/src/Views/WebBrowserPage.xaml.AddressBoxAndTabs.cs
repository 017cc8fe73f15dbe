/*
 * Runs the browser page's address bar and tab switching. Focus changes on the URL box expand and
 * contract the bar, hiding and then restoring the request buttons, menu button, tab button,
 * saved-page icon, menu items and progress bar. The menu and tab handlers create, switch and
 * delete proxy windows through App.ProxyWindow. They keep "CurrentProxyWindowId" in
 * PhoneApplicationService state in step with the tab shown, where -1 means no current window, and
 * refresh the menu, URL text and progress bar to match. New windows come from
 * InitProxyWindowDV2XHTML, which wires them to this page's handlers and fills them from
 * App.AppSettings, while resetHandlers re-attaches the handlers to an existing window.
 */
using System;
using System.Windows.Controls;
using Microsoft.Phone.Shell;
using System.Net;
using Microsoft.Phone.Controls;

using System.Threading;

using System.Windows;

using Nokia.Browsing.Services.Controls.Elvelix;
using Elvelix.Models;
using Elvelix.Utilities;


namespace Elvelix.Views
{
    public partial class WebBrowserPage : PhoneApplicationPage
    {
        /// <summary>
        /// Asks before adding a magazine tile for the active tab. On OK it records the tab's
        /// content location in rssCheckUrlsInProgress, starts a feed retrieval on a background
        /// thread, and disables the add menu item. The retrieved feeds reach addRss through the
        /// FeedsRetrieved event.
        /// </summary>
        private void ApplicationBar_AddMagazine_Click(object sender, EventArgs e)
        {
            // Runs before the blocking MessageBox.Show call, so the bar is switched before the
            // prompt appears.
            UniversalBar.ToEntryBarViewable(false);

            // Ask before adding the tile; a Cancel answer leaves everything unchanged. The page
            // title has "&amp;" turned back into "&" so the prompt shows the plain character.
            if (MessageBox.Show(Elvelix.Resources.Labels.MagazineMessageBeginning + " " + App.ProxyWindow.GetActiveTabState().PageTitle.Replace("&amp;", "&") + " " + Elvelix.Resources.Labels.MagazineMessageEnd, Elvelix.Resources.Labels.MagazineMessageTitle, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // Analytics code
                AnalyticsUtils.LogEvent("Magazine Tile Added From Menu Bar");
                // The location is added before the retrieval thread starts, so the entry already
                // exists when any FeedsRetrieved callback can run.
                this.rssCheckUrlsInProgress.Add(App.ProxyWindow.GetActiveTabState().ContentLocation);

                // The transport is built in RETRIEVE_FEED mode. Its DeviceId and its server
                // endpoint (WaspHostName and WaspRequestPort) are set before the thread is
                // started.
                MagazineNetworkTransport magTransport = new MagazineNetworkTransport(App.ProxyWindow.GetActiveTabState().ContentLocation, MagazineNetworkTransport.RETRIEVE_FEED, App.GetConnectionManager());
                magTransport.DeviceId = App.AppSettings.AcaDeviceId;
                magTransport.NwtServerTcp = new DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspRequestPort);
                // The subscription has to come before Start, or a fast retrieval could raise
                // FeedsRetrieved before addRss is attached.
                magTransport.FeedsRetrieved += addRss;
                // TryRetrieveFeeds runs on its own thread, so the network work does not block the
                // UI thread that runs this click handler.
                new Thread(new ThreadStart(magTransport.TryRetrieveFeeds)).Start();
                // This is queued on the dispatcher, so the menu item is disabled after this
                // handler returns and not inside it.
                Deployment.Current.Dispatcher.BeginInvoke(() => { DisableMenuItem(Elvelix.Resources.Labels.MagazineAddMenuItemLabel); });
            }
        }


        /// <summary>
        /// Prepares the bar for typing. Stopping the visibility timer keeps the bar from
        /// auto-hiding while the user types, and the height is frozen so expanding the box does not
        /// resize the bar.
        /// </summary>
        private void EnterURLTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            StopVisibilityTimer();

            UniversalBar.FreezeHeight();
            // EnterURLTextBox_DropDownOpening reads this flag and lets the autocomplete list open
            // only while it is true.
            enterURLTextBoxFocused = true;


            ExpandURLTextBox();
            // Selecting all of the text means the first keystroke replaces the whole current
            // address.
            UniversalBar.GetEnterURLTextBox().InnerTextBox.SelectAll();
        }


        /// <summary>
        /// Reverses EnterURLTextBox_GotFocus: clears the focus flag, contracts the box, restores
        /// the URL text if the box was left empty, and brings back the saved-page icon.
        /// </summary>
        private void EnterURLTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (UniversalBar.GetProgressBar().Visibility == Visibility.Visible)
            {
                // Invoked here to cover the case where the EnterURLTextbox has focus while a request is pending.
                // Note that StartFullscreenVisibilityTimer() implicitly handles this scenario also (other cases as well)
                //  but it is best to make this call here to cover the general case.
                StartFullScreenVisibilityTimer(5000);
            }

            // Cleared before contracting, so a late dropdown opening is cancelled once focus has
            // gone.
            enterURLTextBoxFocused = false;

            // Contracting puts back the buttons and menu items that ExpandURLTextBox removed. It
            // does not restore the saved-page icon, which is handled below.
            ContractURLTextBox();

            // Verify that we didn't select a URL from the enterURLTextBox
            if (UniversalBar.GetEnterURLTextBox().Text == string.Empty && PhoneApplicationService.Current.State.ContainsKey("CurrentURL"))
                UniversalBar.UpdateURLBarText(PhoneApplicationService.Current.State["CurrentURL"].ToString());

            // ExpandURLTextBox always collapses the saved-page icon, so it is shown again here
            // only when isSavePageIconVisible says the page has one.
            if (isSavePageIconVisible == true)
            {
                UniversalBar.GetSavedPageIcon().Visibility = Visibility.Visible;
                // This comes after ContractURLTextBox, so it replaces the right-only padding that
                // call applied with padding on both sides for the extra icon.
                UniversalBar.PadLeftAndRightIcons();
            }
        }


        private void EnterURLTextBox_DropDownOpening(object sender, RoutedPropertyChangingEventArgs<bool> e)
        {
            // The autocomplete list may open only while the box has focus. A dropdown request at
            // any other time is cancelled.
            if (enterURLTextBoxFocused == false)
                e.Cancel = true;
        }


        /// <summary>
        /// A non-null SelectedItem means an autocomplete entry was picked. In that case the page
        /// loads the entry's text right away.
        /// </summary>
        private void EnterURLTextBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ensures that the EnterUrlTextBox is not given focus when the user navigates to a new web page from the autocomplete results.
            if (UniversalBar.GetEnterURLTextBox().SelectedItem != null)
            {
                // Queued so the focus move runs after the selection change has finished. Moving
                // focus to the page takes it off the URL box and contracts the bar.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        Focus();
                        ContractURLTextBox();
                    });

                // The trimmed text is kept as the user-entered URL, while WebBrowser_LoadPage gets
                // the text untrimmed.
                isUserEnteredUrl = true;
                userEnteredUrl = UniversalBar.GetEnterURLTextBox().Text.Trim();
                WebBrowser_LoadPage(UniversalBar.GetEnterURLTextBox().Text);
            }
        }

        /// <summary>
        /// Widens the URL box by dropping its margin and hides every other bar element. Menu items
        /// are detached by nulling ItemsSource. ContractURLTextBox restores them from currentItems.
        /// </summary>
        private void ExpandURLTextBox()
        {
            UniversalBar.GetEnterURLTextBox().Margin = new Thickness(0);

            UniversalBar.HideRequestButtons();
            UniversalBar.HideMenuButton();
            UniversalBar.GetMultiTabSelectionButton().Visibility = Visibility.Collapsed;
            UniversalBar.GetSavedPageIcon().Visibility = Visibility.Collapsed;

            UniversalBar.GetMenuItems().ItemsSource = null;

            // The progress bar is hidden even while a request is pending. ContractURLTextBox shows
            // it again only when UniversalBar.RequestPending is set.
            UniversalBar.GetProgressBar().Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Undoes ExpandURLTextBox except for the saved-page icon, which EnterURLTextBox_LostFocus
        /// restores by itself.
        /// </summary>
        private void ContractURLTextBox()
        {
            UniversalBar.PadRightIconsOnly();
            UniversalBar.GetMultiTabSelectionButton().Visibility = Visibility.Visible;
            
            UniversalBar.DisplayRequestButtons();
            UniversalBar.ShowMenuButton();

            UniversalBar.GetMenuItems().ItemsSource = currentItems;
            // The progress bar comes back only when a request is still pending.
            if (UniversalBar.RequestPending)
            {
                UniversalBar.GetProgressBar().Visibility = Visibility.Visible;
            }
        }


        /// <summary>
        /// Shared by both stop-button handlers. It clears the translate flag, stops the active
        /// proxy window, hides the progress bar and shows the multi-window button again, then
        /// restarts the 5000 ms visibility timer.
        /// </summary>
        private void CancelRequest()
        {
            isTranslateRequest = false;         // To ensure the Toast notifications are handled properly, if a translation request is in progress.
            App.ProxyWindow.Stop();
            UrlProgressBar_Hide();
            ShowMultiWindowButton();

            // To ensure the UI is properly visible even if the request was pending forever (ie. in a proxy-only network)
            StartFullScreenVisibilityTimer(5000);
        }
        /// <summary>
        /// Stop button in the URL bar. It does the same work as UrlBarStopButtonBorder_Click.
        /// </summary>
        void UrlBarStopButton_Click(object sender, RoutedEventArgs e)
        {
            CancelRequest();
        }

        /// <summary>
        /// Toggles the menu. An open menu is closed and the 5000 ms visibility timer restarts. A
        /// closed menu stops the timer, loads the right item set and then shows the items.
        /// </summary>
        void UrlBarMenuButton_Click(object sender, EventArgs e)
        {
            if (UniversalBar.IsMenuOpen())
            {
                StartFullScreenVisibilityTimer(5000);
                UniversalBar.ToEntryBarViewable(false);
            }
            else
            {
                // The timer is stopped so the bar stays visible while the menu is open.
                StopVisibilityTimer();

                // When we go into tombstone from the homepage, CurrentProxyWindowId is -1, but continue to next item as default.
                if (!PhoneApplicationService.Current.State.ContainsKey("CurrentProxyWindowId") ||
                    Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]) == -1 ||
                    App.ProxyWindow.GetActiveTabState().ContentLocation == string.Empty)
                {
                    // isTranslateOptionUnavailable records which item set is loaded: true for the
                    // base items, false for the page items. The list is rebuilt only when the set
                    // has to change. For example, the first tap on the homepage with the flag
                    // false loads the base items and sets the flag. A later tap on a loaded page
                    // finds the flag true, so it loads the page items and clears the flag.
                    if (isTranslateOptionUnavailable == false)
                    {
                        PopulateBaseMenuItems();
                        isTranslateOptionUnavailable = true;
                    }
                }
                else if (isTranslateOptionUnavailable)
                {
                    PopulatePageMenuItems();
                    isTranslateOptionUnavailable = false;
                }

                // Runs in every branch, so the menu opens even when the item set did not change.
                UniversalBar.ShowMenuItems();
            }
        }

        void UrlBarStopButtonBorder_Click(object sender, EventArgs e)
        {
            CancelRequest();
        }

        /// <summary>
        /// Runs the tapped item's handler only when the item exists and is enabled, passing the
        /// page as sender. A null or disabled item marks the gesture as handled so the tap goes no
        /// further.
        /// </summary>
        private void MenuItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ListBox listBox = (ListBox)sender;
            UniversalBarMenuItem menuItem = (UniversalBarMenuItem)listBox.SelectedItem;
            if (menuItem != null && menuItem.Enabled)
            {
                menuItem.Handler(this, e);
            }
            else
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Opens a new, empty tab. With no page loaded yet, the new tab gets the base menu with pin
        /// and save-offline disabled, and the URL bar shows the default prompt text.
        /// </summary>
        public void AddNewWindowButton_Click(object sender, EventArgs e)
        {
            AnalyticsUtils.LogEvent("New Tab Created");

            StopVisibilityTimer();

            MakeNewWebBrowserPage(true);


            PopulateBaseMenuItems();
            DisableMenuItem(Elvelix.Resources.Labels.PinToStartMenuItemLabel);
            DisableMenuItem(Elvelix.Resources.Labels.SaveOfflineMenuItemLabel);
            UniversalBar.UpdateURLBarText(Elvelix.Resources.Labels.EnterURLTextBoxDefaultText);

            // The count is read after MakeNewWebBrowserPage, so it already includes the new tab.
            UniversalBar.SetNumberOfAvailableWindows(App.ProxyWindow.GetWindowIDs().Count);
        }


        /// <summary>
        /// Creates a clean proxy window with the current settings and handlers.
        /// </summary>
        private Nokia.Browsing.Services.Controls.Elvelix.ProxyWindowDV2XHTML
            InitProxyWindowDV2XHTML(int newWindowId)
        {
            // Setup ACA transport mechanism.
            ConnectionManager.ConnectionManager connectionManager = App.GetConnectionManager();

            ProxyWindowDV2XHTML proxyWindow = new ProxyWindowDV2XHTML(connectionManager, newWindowId);
            // The flag is true only when a secureTokenUpdater exists and reports an active secure
            // request. A null updater gives false.
            proxyWindow.SecureIdRequestPending = App.AppSettings.secureTokenUpdater != null ? App.AppSettings.secureTokenUpdater.SecureRequestActive() : false;
            proxyWindow.WindowID = newWindowId;

            // Register handlers.
            proxyWindow.Navigating +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNavigatingEvent);
            // GotDocumentResponse is attached only here. resetHandlers does not subscribe to it.
            proxyWindow.GotDocumentResponse +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowGotDocumentResponse);
            proxyWindow.Progress +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowProgressEvent);
            proxyWindow.Navigated +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNavigatedEvent);
            proxyWindow.GotDocumentSize +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowGotDocumentSize);
            proxyWindow.NavigationFailed +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNavigationFailedEvent);
            proxyWindow.NewDeviceId +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNewDeviceIdEvent);
            proxyWindow.NewDeviceKey +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNewDeviceKeyEvent);
            proxyWindow.NewDeviceUtc +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNewDeviceUtcEvent);
            proxyWindow.NewDeviceOffset +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNewDeviceOffsetEvent);
            proxyWindow.ProxyAuthUpdate +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowProxyAuthUpdate);
            proxyWindow.DownloadOption +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowDownloadOptionEvent);
            proxyWindow.JavaScriptAlert +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowJavaScriptAlertEvent);
            proxyWindow.JavaScriptPrompt +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowJavaScriptPromptEvent);
            proxyWindow.JavaScriptConfirm +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowJavaScriptConfirmEvent);
            proxyWindow.FetchNewDeviceIdAndKey +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowFetchNewDeviceIdAndKey);
            proxyWindow.TextSelected +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowTextSelectedEvent);
            proxyWindow.TextDeselected +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowTextDeselectedEvent);
            proxyWindow.PlayVideo +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowPlayVideoEvent);
            proxyWindow.BasicAuthDialog +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowBasicAuthEvent);
            proxyWindow.ProxySecureTokenRequestFailed +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowSecureKeyRequestFailedEvent);
            proxyWindow.ProxyAuthDeny +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowProxyAuthDenyEvent);
            proxyWindow.OfflineRequest +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowOfflineRequestEvent);
            proxyWindow.RequestDeferredForSecureId +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowRequestDeferredEvent);
            proxyWindow.NewTabFromContextMenu +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowNewTabEvent);
            proxyWindow.SaveImageToSkydrive +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowSaveImageToSkydriveEvent);
            proxyWindow.ImageDownloadComplete +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowImageDownloadCompleteEvent);
            proxyWindow.ImageDownloadStart +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowImageDownloadStartEvent);
            proxyWindow.JavaScriptConfirmBadCertificate +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowJavaScriptConfirmBadCertificateEvent);

            // Pass dynamic ACA settings as options.
            proxyWindow.ProxyServerTCP = new DnsEndPoint(App.AppSettings.AcaHostName, Convert.ToInt32(App.AppSettings.AcaRequestPort));
            // The TCP and SSL endpoints share AcaHostName and differ only in port: AcaRequestPort
            // against AcaSecureRequestPort.
            proxyWindow.ProxyServerSSL = new DnsEndPoint(App.AppSettings.AcaHostName, Convert.ToInt32(App.AppSettings.AcaSecureRequestPort));
            proxyWindow.DeviceId = App.AppSettings.AcaDeviceId;
            proxyWindow.DeviceKey = App.AppSettings.AcaDeviceKey;
            proxyWindow.DeviceUTC = Convert.ToInt64(App.AppSettings.AcaDeviceUTC);
            proxyWindow.DeviceOffset = Convert.ToInt64(App.AppSettings.AcaDeviceOffset);
            // Convert.ToByte throws OverflowException for a quality value outside 0 to 255.
            proxyWindow.ImageQualityLevel = Convert.ToByte(App.AppSettings.AcaImageQuality);
            proxyWindow.ContentDeliveryType = App.AppSettings.AcaContentDeliveryType;
            proxyWindow.GenericErrorMessage = Elvelix.Resources.Labels.GenericErrorMessage;
            proxyWindow.InjectTimingData = App.AppSettings.InjectTimingData;
            // This is the same dictionary that resetHandlers assigns, so new windows and
            // re-attached windows share one set of context-menu texts.
            proxyWindow.TextDictionary = this.CONTEXTMENUDICTIONARY;
            proxyWindow.UsingWebClient = true;

            // Update visible settings.
            proxyWindow.UpdatedSettings(-1);

            // Hide the window.
            proxyWindow.Visibility = System.Windows.Visibility.Collapsed;

            // Return the new window.
            return proxyWindow;
        }
        /// <summary>
        /// Sets the ProxyWindow event handlers to handle Xpressbrowser UI related events
        /// </summary>
        private void resetHandlers(ProxyWindowDV2XHTML window)
        {
            // Register handlers.
            window.Navigating +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNavigatingEvent);
            // Each call adds one more subscription for each event, because += does not check for a
            // handler that is already attached.
            window.Progress +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowProgressEvent);
            window.GotDocumentSize +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowGotDocumentSize);
            window.Navigated +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNavigatedEvent);
            window.NavigationFailed +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNavigationFailedEvent);
            window.NewDeviceId +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNewDeviceIdEvent);
            window.NewDeviceKey +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNewDeviceKeyEvent);
            window.NewDeviceUtc +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNewDeviceUtcEvent);
            window.NewDeviceOffset +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowNewDeviceOffsetEvent);
            window.ProxyAuthUpdate +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowProxyAuthUpdate);
            window.DownloadOption +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowDownloadOptionEvent);
            window.JavaScriptAlert +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowJavaScriptAlertEvent);
            window.JavaScriptPrompt +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowJavaScriptPromptEvent);
            window.JavaScriptConfirm +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowJavaScriptConfirmEvent);
            window.FetchNewDeviceIdAndKey +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowFetchNewDeviceIdAndKey);
            window.TextSelected +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowTextSelectedEvent);
            window.TextDeselected +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowTextDeselectedEvent);
            window.PlayVideo +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowPlayVideoEvent);
            window.BasicAuthDialog +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowBasicAuthEvent);
            window.ProxySecureTokenRequestFailed +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowSecureKeyRequestFailedEvent);
            window.ProxyAuthDeny +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(ProxyWindowProxyAuthDenyEvent);
            window.OfflineRequest +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowOfflineRequestEvent);
            window.RequestDeferredForSecureId +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowRequestDeferredEvent);
            window.NewTabFromContextMenu +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowNewTabEvent);
            window.SaveImageToSkydrive +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowSaveImageToSkydriveEvent);
            window.ImageDownloadComplete +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowImageDownloadCompleteEvent);
            window.ImageDownloadStart +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowImageDownloadStartEvent);
            window.JavaScriptConfirmBadCertificate +=
                new ProxyWindowDV2XHTML.ProxyWindowEventHandler(this.ProxyWindowJavaScriptConfirmBadCertificateEvent);
            // TextDictionary is the only property set here. Connection and device settings are
            // left as they are on the window.
            window.TextDictionary = this.CONTEXTMENUDICTIONARY;
        }


        /// <summary>
        /// The window id comes from the tapped Image's DataContext. A negative id only closes the
        /// address panel and the tab view. Any other id switches to that tab, refreshes the menu,
        /// URL text and progress bar, and reloads or restores the page when needed.
        /// </summary>
        private void AvailableWindow_Tap(object sender, RoutedEventArgs e)
        {
            Image tappedItem = sender as Image;
            int windowId = (int)tappedItem.DataContext;

            ShowAddressPanel(false);

            if (windowId >= 0)
            {
                PhoneApplicationService.Current.State["CurrentProxyWindowId"] = windowId;

                // Worked out before SwitchCurrentStack changes the current window. It is true only
                // when the tapped tab is already current and not tombstoned, and in that case the
                // page is not reloaded.
                bool sameWindow = (windowId == App.ProxyWindow.WindowID) && !App.ProxyWindow.GetActiveTabState().Tombstoned;

                // From here on, GetActiveTabState refers to the tapped tab.
                App.ProxyWindow.SwitchCurrentStack(windowId);

                // A new tab has no page, so it gets the base menu with pin and save-offline
                // disabled. A loaded tab gets the page menu with pin enabled, and save-offline is
                // enabled only when the page is not already an offline page.
                if (App.ProxyWindow.IsNewTab())
                {
                    PopulateBaseMenuItems();
                    DisableMenuItem(Elvelix.Resources.Labels.PinToStartMenuItemLabel);
                    DisableMenuItem(Elvelix.Resources.Labels.SaveOfflineMenuItemLabel);
                }
                else
                {
                    PopulatePageMenuItems();
                    EnableMenuItem(Elvelix.Resources.Labels.PinToStartMenuItemLabel);
                    if (App.ProxyWindow.isOfflinePage() == false)
                        EnableMenuItem(Elvelix.Resources.Labels.SaveOfflineMenuItemLabel);
                }

                string currentURL = App.ProxyWindow.GetActiveTabState().RequestedUri;

                // RequestedUri is preferred. When it is null, empty or whitespace, the tab's
                // content location is shown instead.
                if (string.IsNullOrWhiteSpace(currentURL))
                {
                    currentURL = App.ProxyWindow.GetTabContentLocation(windowId);
                }

                UniversalBar.UpdateURLBarText(currentURL);

                if (!sameWindow)
                {
                    // A tombstoned tab has its flag cleared, goes to the default page and then
                    // reloads its URL. A tab that is not tombstoned is restored as it was.
                    if (App.ProxyWindow.GetActiveTabState().Tombstoned)
                    {
                        App.ProxyWindow.GetActiveTabState().Tombstoned = false;
                        App.ProxyWindow.NavigateToDefaultPage();
                        WebBrowser_LoadPage(currentURL);
                    }
                    else
                    {
                        App.ProxyWindow.RestoreWindow();
                    }
                }

                double progressAmount = App.ProxyWindow.GetProgressAmount();
                // Only a fraction strictly between 0 and 1 counts as in progress. For example, 0.6
                // shows the bar and sets it determinate at 0.6. A value of 0.2 shows the bar but
                // keeps the mode UrlProgressBar_Show gives it. A value of 0 or 1 hides it.
                if (progressAmount > 0 && progressAmount < 1)
                {
                    UrlProgressBar_Show();
                    if (progressAmount > 0.35)
                    {
                        UniversalBar.GetProgressBar().IsIndeterminate = false;
                        UniversalBar.GetProgressBar().Value = progressAmount;
                    }
                }
                else
                {
                    UrlProgressBar_Hide();
                }
                
            }

            // Runs for negative ids as well, so any tap closes the tab view.
            CollapseMultiTabWindow(false);
        }

        /// <summary>
        /// Closes one tab. The close buttons, borders and thumbnails of all six tab slots are
        /// hidden in both portrait and landscape, and ExpandMultiTabWindow at the end redraws the
        /// tabs that remain.
        /// </summary>
        private void AvailableWindowDelete_Click(object sender, RoutedEventArgs e)
        {
            Image tappedImage = sender as Image;
            int windowId = (int)tappedImage.DataContext;

            // Make all buttons invisible for window restore after deletion
            CloseFirstTabButton.Visibility = Visibility.Collapsed;
            CloseFirstTabBorder.Visibility = Visibility.Collapsed;
            LandscapeCloseFirstTabButton.Visibility = Visibility.Collapsed;
            LandscapeCloseFirstTabBorder.Visibility = Visibility.Collapsed;
            FirstWindowThumbnail.Visibility = Visibility.Collapsed;

            CloseSecondTabButton.Visibility = Visibility.Collapsed;
            CloseSecondTabBorder.Visibility = Visibility.Collapsed;
            LandscapeCloseSecondTabButton.Visibility = Visibility.Collapsed;
            LandscapeCloseSecondTabBorder.Visibility = Visibility.Collapsed;
            SecondWindowThumbnail.Visibility = Visibility.Collapsed;

            CloseThirdTabButton.Visibility = Visibility.Collapsed;
            CloseThirdTabBorder.Visibility = Visibility.Collapsed;
            LandscapeCloseThirdTabButton.Visibility = Visibility.Collapsed;
            LandscapeCloseThirdTabBorder.Visibility = Visibility.Collapsed;
            ThirdWindowThumbnail.Visibility = Visibility.Collapsed;

            CloseFourthTabButton.Visibility = Visibility.Collapsed;
            CloseFourthTabBorder.Visibility = Visibility.Collapsed;
            LandscapeCloseFourthTabButton.Visibility = Visibility.Collapsed;
            LandscapeCloseFourthTabBorder.Visibility = Visibility.Collapsed;
            FourthWindowThumbnail.Visibility = Visibility.Collapsed;

            CloseFifthTabButton.Visibility = Visibility.Collapsed;
            CloseFifthTabBorder.Visibility = Visibility.Collapsed;
            LandscapeCloseFifthTabButton.Visibility = Visibility.Collapsed;
            LandscapeCloseFifthTabBorder.Visibility = Visibility.Collapsed;
            FifthWindowThumbnail.Visibility = Visibility.Collapsed;

            CloseSixthTabButton.Visibility = Visibility.Collapsed;
            CloseSixthTabBorder.Visibility = Visibility.Collapsed;
            LandscapeCloseSixthTabButton.Visibility = Visibility.Collapsed;
            LandscapeCloseSixthTabBorder.Visibility = Visibility.Collapsed;
            SixthWindowThumbnail.Visibility = Visibility.Collapsed;

            // The tab is deleted only after every slot is hidden.
            App.ProxyWindow.DeleteTab(windowId);

            // Ensure that CurrentProxyWindowId is properly updated
            // Also, update UI settings appropriately. 

            // 1. If a window is deleted that was NOT the current window, we should do nothing.
            // 2. If the current window is deleted, we should set the URL to "".

            if (PhoneApplicationService.Current.State.ContainsKey("CurrentProxyWindowId"))
            {
                // Deleting the current tab resets the stored id to -1 and clears the URL bar.
                // Deleting any other tab leaves both unchanged.
                if (windowId == Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]))
                {
                    PhoneApplicationService.Current.State["CurrentProxyWindowId"] = -1;
                    UniversalBar.UpdateURLBarText(string.Empty);
                }
            }
            else
            {
                // This scenario should not occur, but ...
                PhoneApplicationService.Current.State["CurrentProxyWindowId"] = -1;
            }

            // The count is read after DeleteTab, so it leaves out the deleted tab. The tab view
            // then reopens with the page's fromStartPage value.
            UniversalBar.SetNumberOfAvailableWindows(App.ProxyWindow.GetWindowIDs().Count);
            ExpandMultiTabWindow(fromStartPage);
        }


        private void UrlBarMultiWindowButton_Click(object sender, RoutedEventArgs e)
        {
            if (toastTimer != null)
            {
                // new TimeSpan(1) is one tick, 100 nanoseconds, so the toast timer's next tick
                // comes almost at once.
                toastTimer.Interval = new TimeSpan(1);
            }
            StopVisibilityTimer();

            ExpandMultiTabWindow(false);
        }
    }
}
