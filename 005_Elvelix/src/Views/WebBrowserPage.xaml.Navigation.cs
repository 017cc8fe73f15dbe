/*
 * Wires the address bar to the page, routes the hardware Back key, and funnels every kind of page
 * load through one method. SetUpUniversalBar subscribes the page's handlers to the bar's events,
 * and OnNavigatedFrom removes the same set and saves both databases. Typed addresses, refresh, bar
 * navigation callbacks, magazine URLs and a finished device-ID update all end in
 * WebBrowser_LoadPage. That method either defers the load until the secure-token update completes,
 * or turns the text into an http(s) URI and navigates App.ProxyWindow. Shared state includes
 * PhoneApplicationService.Current.State["CurrentProxyWindowId"], where -1 means no browser window
 * exists yet, and offlinePageArgs, which holds content, URL and title at indexes 0, 1 and 2.
 */
using System;
using System.Data.Linq;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Resources;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Resources;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Info;
using Microsoft.Phone.Marketplace;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Elvelix.Models;
using Elvelix.Resources;
using Elvelix.Utilities;

using Nokia.Browsing.Services.Controls.Elvelix;
using UniversalBar;
using Coding4Fun.Phone.Controls;

namespace Elvelix.Views
{
    public partial class WebBrowserPage : PhoneApplicationPage
    {
        /// <summary>
        /// Each subscription made here has a matching unsubscription in OnNavigatedFrom. Calling
        /// this twice without leaving the page in between would attach every handler twice, so each
        /// bar event would then run its handler two times.
        /// </summary>
        private void SetUpUniversalBar()
        {
            this.UniversalBar.AutoCompleteBoxKeyUp += EnterURLTextBox_KeyUp;
            this.UniversalBar.AutoCompleteBoxGotFocus += EnterURLTextBox_GotFocus;
            this.UniversalBar.AutoCompleteBoxSelectionChanged += EnterURLTextBox_SelectionChanged;
            this.UniversalBar.AutoCompleteBoxLostFocus += EnterURLTextBox_LostFocus;
            this.UniversalBar.AutoCompleteBoxDropDownOpening += EnterURLTextBox_DropDownOpening;
            
            this.UniversalBar.MultiTabSelectionWindowButtonClicked += UrlBarMultiWindowButton_Click;
            this.UniversalBar.SmartTextTap += SmartTextBorder_Tap;
            
            this.UniversalBar.MenuButtonClicked += UrlBarMenuButton_Click;
            this.UniversalBar.StopBorderButtonClicked += UrlBarStopButtonBorder_Click;
            this.UniversalBar.RefreshButtonClicked += ApplicationBar_Refresh_Click;

            this.UniversalBar.PageTransitionCallback += UniversalBar_NavigationCallback;
            this.UniversalBar.MenuItemClicked += MenuItem_Tap;
            this.UniversalBar.IsFullScreenEnabled = true;
            this.UniversalBar.PageTransitionEventArgs = null;

            // These two events adjust the content panel's bottom margin as the bar switches
            // between full-screen and viewable modes.
            this.UniversalBar.UniversalBarToFullScreen += ExpandContentPanelToFullScreen;
            this.UniversalBar.UniversalBarToViewable += ContractContentPanelToViewable;
        }

        /// <summary>
        /// In full-screen mode the bar takes less space, so only 30 units are kept clear below the
        /// content, against 70 in viewable mode.
        /// </summary>
        private void ExpandContentPanelToFullScreen(object sender, RoutedEventArgs e)
        {
            ContentPanel.Margin = new Thickness(0, 0, 0, 30);
        }

        private void ContractContentPanelToViewable(object sender, RoutedEventArgs e)
        {
            ContentPanel.Margin = new Thickness(0, 0, 0, 70);
        }

        /// <summary>
        /// Handles secureTokenUpdater.NewDeviceUpdateComplete, which WebBrowser_LoadPage subscribes
        /// to when it has to defer a load. The UI work is posted through the Dispatcher, so the
        /// pending flag is cleared and the handler is detached before the saved URL is actually
        /// reloaded.
        /// </summary>
        public void UpdateDeviceIdCompleteEvent(object sender, String aData)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                this.SecureRequestPanel.Visibility = Visibility.Collapsed;
                if(!String.IsNullOrWhiteSpace(originalRequestedURL))
                {
                    // This re-enters WebBrowser_LoadPage. If a secure request is still active at
                    // that point, the method stores the URL and subscribes this handler again.
                    WebBrowser_LoadPage(originalRequestedURL);
                }
            });
            if (App.ProxyWindow != null)
            {
                App.ProxyWindow.SecureIdRequestPending = false;
            }
            // Detaching here makes each subscription fire at most once per deferred load.
            App.AppSettings.secureTokenUpdater.NewDeviceUpdateComplete -= UpdateDeviceIdCompleteEvent;
        }

        /// <summary>
        /// Closes the tab view, detaches the content children and hides the request buttons. It
        /// then undoes every subscription made in SetUpUniversalBar so the bar holds no handlers
        /// into a page that is no longer shown.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (viewingTabs)
            {
                CollapseMultiTabWindow(false);
            }

            DetachContentPanelChildren();

            this.UniversalBar.HideRequestButtons();

            this.UniversalBar.AutoCompleteBoxKeyUp -= EnterURLTextBox_KeyUp;
            this.UniversalBar.AutoCompleteBoxGotFocus -= EnterURLTextBox_GotFocus;
            this.UniversalBar.AutoCompleteBoxSelectionChanged -= EnterURLTextBox_SelectionChanged;
            this.UniversalBar.AutoCompleteBoxLostFocus -= EnterURLTextBox_LostFocus;
            this.UniversalBar.AutoCompleteBoxDropDownOpening -= EnterURLTextBox_DropDownOpening;

            this.UniversalBar.MultiTabSelectionWindowButtonClicked -= UrlBarMultiWindowButton_Click;
            this.UniversalBar.SmartTextTap -= SmartTextBorder_Tap;

            this.UniversalBar.MenuButtonClicked -= UrlBarMenuButton_Click;
            this.UniversalBar.StopBorderButtonClicked -= UrlBarStopButtonBorder_Click;
            this.UniversalBar.RefreshButtonClicked -= ApplicationBar_Refresh_Click;

            this.UniversalBar.PageTransitionCallback -= UniversalBar_NavigationCallback;
            this.UniversalBar.MenuItemClicked -= MenuItem_Tap;
            this.UniversalBar.UniversalBarToFullScreen -= ExpandContentPanelToFullScreen;
            this.UniversalBar.UniversalBarToViewable -= ContractContentPanelToViewable;
            this.UniversalBar.IsFullScreenEnabled = false;
            this.UniversalBar.ToEntryBarViewable(false);

            // Runs on every departure from the page, so changes made here reach both databases
            // even when the app is later suspended.
            persistDBChanges();
        }

        /// <summary>
        /// Works through a fixed priority chain, and only the first matching state handles the key:
        /// translate panel, tab view, open menu, context menu, login cover, download prompt,
        /// popups, proxy types, in-window history, and finally page navigation. When the page was
        /// not launched from a tile the default Back is cancelled, so leaving the page then depends
        /// on the explicit NavigationService.GoBack calls in the branches.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // -1 matches neither proxy branch below, so if the lookup throws, the key falls
            // through to the window-history checks.
            int proxyType = -1;
            try
            {
                if(!App.ProxyWindow.LoadedFromTile()) // Keep the user out of the map or Backdoor settings
                {
                    e.Cancel = true;
                }
                
                proxyType = App.ProxyWindow.getServiceReferer();
            }catch (Exception)
            {
                //Not sure when serviceReferer ( which is the property used to determine proxy type ) 
                //is null but the exception should not kill the page if the conditions are met.
            }
          
            // new TimeSpan(1) is one tick, or 100 ns, so a pending toast-clear tick fires almost
            // at once.
            if (toastTimer != null)
            {
                // Reset clear toast timer if needed - user going past so they probably don't need to see.
                toastTimer.Interval = new TimeSpan( 1 );
            }

            if (TranslatePanel.Visibility == Visibility.Visible)
            {
                // Closing the translate panel also hides the progress bar and stops whatever the
                // proxy window is loading.
                TranslatePanel.Visibility = Visibility.Collapsed;
                if(!this.UniversalBar.IsFullScreen())
                    ShowAddressPanel(false);
                UrlProgressBar_Hide();
                App.ProxyWindow.Stop();
            }
            else if (viewingTabs)
            {
                // When the tab view was opened straight from the start page there is no browsing
                // page to return to, so Back leaves the page instead of just closing the tabs.
                if (fromStartPage)
                {
                    if (NavigationService.CanGoBack)
                    {
                        NavigationService.GoBack();
                    }
                }
                else
                {
                    CollapseMultiTabWindow(false);
                }
            }
            else if (this.UniversalBar.IsMenuOpen())
            {
                // Closing the menu may also hide the chrome again after 5000 ms, but only when no
                // load is showing progress.
                ShowAddressPanel(false);
                
                // Hide the chrome if the progress bar is not showing.
                if (this.UniversalBar.GetProgressBar().Visibility == Visibility.Collapsed)
                {
                    StartFullScreenVisibilityTimer(5000);
                }
            }
            else if (App.ProxyWindow.GetWebBrowser() != null && ContextMenuService.GetContextMenu(App.ProxyWindow.GetWebBrowser()) != null && ContextMenuService.GetContextMenu(App.ProxyWindow.GetWebBrowser()).IsOpen)
            {
                // The context-menu lookup is repeated three times in the condition so that a
                // missing browser or a missing menu skips this branch instead of throwing.
                ContextMenuService.GetContextMenu(App.ProxyWindow.GetWebBrowser()).IsOpen = false;
            }
            //Closes the Windows Live ID Login popup
            else if (WindowsLiveLoginCover.Visibility == Visibility.Visible)
            {
                WindowsLiveLoginCover.Visibility = Visibility.Collapsed;
                ShowAddressPanel(false);
            }
            else if(DownloadDecision.Visibility == Visibility.Visible)
            {
                DownloadDecision.Visibility = Visibility.Collapsed;
            }
            else if (Popups.Visibility == Visibility.Visible)
            {
                // Any visible popup consumes the key, but only the bad-certificate confirmation
                // gets a go-back action. Other popups stay open.
                if (this.PopupConfirmBadCertificatePanel.Visibility == Visibility.Visible)
                {
                    ProcessBadCertGoBack();
                }
            }
            //proxytype == 1 = TMS || proxytype == 2 = Forwards Proxy
            else if (proxyType == 1 || proxyType == 2)
            {
                // Proxy type 1 steps back in the proxy window's own history before leaving the
                // page, while type 2 leaves the page directly.
                if ((proxyType == 1) && App.ProxyWindow.CanGoBack())
                {
                    App.ProxyWindow.GoBack();
                }
                if (NavigationService.CanGoBack)
                {
                    NavigationService.GoBack();
                }
            }
            else if (Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]) != -1 // Not viewing a blank page.
                     && App.ProxyWindow.CanGoBack())
            {
                // A non-empty smart-text selection is cleared first. Back then does nothing else,
                // and a second press steps the history back.
                if (this.smartTextSelectedText.Length > 0)
                {
                    ProxyWindowTextDeselectedEvent( null, null);
                    App.ProxyWindow.GetWebBrowser().InvokeScript("clearSelection");
                    e.Cancel = true; // Cancel back key so we don't lose history item position just because we cleared text.
                }
                else if (ErrorMessagePanel.Visibility == Visibility.Visible)
                {
                    // Passes true because this branch already knows the window can go back, so
                    // errorPageGoBack only restores the current location in the bar.
                    errorPageGoBack(true);
                }
                else
                {
                    // Get current window id
                    int currentWindowId = Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]);
                    
                    // Back navigation within the proxy window or on error message
                    string goBackUrl = App.ProxyWindow.GoBack();
                    
                    // A null result means the proxy window had no earlier entry, so Back moves to
                    // the previous app page instead.
                    if (goBackUrl == null)
                    {// Only go back to other app page if the back navigation takes us back to another app page. This is similar to how Zune handles navigation.
                        if (NavigationService.CanGoBack)
                        {
                            NavigationService.GoBack();
                        }
                    }
                    else
                    {
                        // A successful in-window back step resets the chrome: progress hidden,
                        // refresh shown, and the bar set to the restored URL.
                        if (this.UniversalBar.GetProgressBar() != null)
                        {
                            this.UniversalBar.GetProgressBar().Visibility = Visibility.Collapsed;
                        }

                        this.UniversalBar.ShowRefreshButton();
                        this.UniversalBar.UpdateURLBarText(goBackUrl);

                        // If the new page is an offline page, display the offline page icon.
                        if (App.ProxyWindow.isOfflinePage())
                        {
                            SavedPageDisplayIcon(true);

                            // can't save a saved page
                            this.DisableMenuItem(Labels.SaveOfflineMenuItemLabel);
                        }
                        else
                        {
                            int magazineType = -1;
                            int contentId = -1;

                            // GetMagazineProperties reports through out parameters. Only a stored
                            // entry whose type is 3 re-enables the magazine Add item, which
                            // WebBrowser_LoadPage disables on every load.
                            if (App.GetMagazineDBContext().GetMagazineProperties(App.ProxyWindow.GetActiveTabState().ContentLocation, out magazineType, out contentId)
                                && magazineType == 3)
                            {
                                this.EnableMenuItem(Labels.MagazineAddMenuItemLabel);
                            }
                        }
                    }
                }
            }
            else
            {
                // Reached when there is no current window or it cannot go back. The error panel is
                // closed with canGoBack false, otherwise the page itself is left.
                try
                {
                    if (ErrorMessagePanel.Visibility == Visibility.Visible)
                    {
                        errorPageGoBack(false);
                    }
                    else
                    {
                        if (NavigationService.CanGoBack)
                        {
                            NavigationService.GoBack();
                        }
                    }
                }
                catch (InvalidOperationException) 
                { // No-op, sometimes throws this, an authentication bug around here
                }
            }
        }

        /// <summary>
        /// With canGoBack true, or with a non-empty content location, the error panel closes and
        /// the bar shows that location. Only canGoBack false with an empty location leaves the
        /// page, because the window then has nothing to show.
        /// </summary>
        private void errorPageGoBack(bool canGoBack)
        {
            ErrorMessagePanel.Visibility = Visibility.Collapsed;
            this.UniversalBar.DisplayRequestButtons();
            
            
            if (canGoBack)
            {
                this.UniversalBar.UpdateURLBarText(App.ProxyWindow.GetContentLocation());
            }
            else if ("".Equals(App.ProxyWindow.GetContentLocation()))//proxywindow has no valid pages to load
            {
                NavigationService.GoBack();
            }
            else 
            {
                this.UniversalBar.UpdateURLBarText(App.ProxyWindow.GetContentLocation());
            }
        }

        #region Web Browser Event Handlers and Popup

        /// <summary>
        /// Reloads the web page in the web browser control. Updates URL TextBox on UI thread.
        /// </summary>
        /// <param name="url"></param>
        private void WebBrowser_LoadPage(string url)
        {
            // Go off and retrieve the device ID if it's not ready
            SecureTokenUpdater secureTokenUpdate = App.AppSettings.secureTokenUpdater;
            // While a secure-token request is active nothing is loaded. The URL is stored and the
            // load is replayed by UpdateDeviceIdCompleteEvent. Each call made during that time
            // adds one more subscription.
            if (secureTokenUpdate != null && secureTokenUpdate.SecureRequestActive())
            {
                SecureRequestPanel.Visibility = Visibility.Visible;
                originalRequestedURL = url;
                secureTokenUpdate.NewDeviceUpdateComplete += UpdateDeviceIdCompleteEvent;
            }
            else
            {
                ShowAddressPanel(false);

                Uri requestUri = null;

                // An empty URL returns after the address panel is hidden, so nothing is navigated
                // and no menu item changes.
                if (string.IsNullOrEmpty(url))
                {
                    return;
                }

                DisableMenuItem(Labels.MagazineAddMenuItemLabel);
                
                // Check if it is not a URL. Create a Bing search if it is not.
                if (!UrlUtils.IsURL(url))
                {
                    // Text that is not a URL becomes a search. For example, "cats and dogs" is
                    // escaped to "cats%20and%20dogs" and appended to the search address.
                    url = Uri.EscapeDataString(url);
                    url = "http://www.bing.com/search?q=" + url;
                    AnalyticsUtils.LogEvent("URL Bar Search Invoked");
                }
                else
                {
                    AnalyticsUtils.LogEvent("URL Bar URL Entered");
                }

                // Check whether url starts with the http:// or https:///
                if (!url.StartsWith("http://") && !url.StartsWith("https://"))
                {
                    url = "http://" + url;
                }

                // In this scenario the url is already pre-determined to have been entered by the user. Lets set the new current id here in this scenario
                // - This allows us to create a new tab when we load a new URL
                if (!PhoneApplicationService.Current.State.ContainsKey("CurrentProxyWindowId"))
                {
                    // Find maximum window ID currently in use   - Code base assumes this as well
                    int maxId = 0;
                    // The starting value is 0, so with no windows, or only negative IDs, the
                    // stored ID is 0. IDs {0, 2, 5} store 5.
                    foreach (int windowId in App.ProxyWindow.GetWindowIDs())
                    {
                        if (windowId > maxId)
                        {
                            maxId = windowId;
                        }
                    }

                    PhoneApplicationService.Current.State["CurrentProxyWindowId"] = maxId;
                }

                // RelativeOrAbsolute accepts almost any string once a scheme is prefixed. A
                // failure here shows the invalid-URL message and loads nothing.
                if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out requestUri))
                {
                    if (this.UniversalBar != null)
                    {
                        this.UniversalBar.UpdateURLBarText(requestUri.ToString());
                        
                        // determine which tab is selected and show the found rendered page. Or create a new web browser instance if there were not any existing window ids.
                        if (Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]) == -1)
                        {
                            // -1 means no browser window exists, so one is created before
                            // navigating and the tab counter is refreshed to include it.
                            MakeNewWebBrowserPage(false);
                            this.UniversalBar.SetNumberOfAvailableWindows(App.ProxyWindow.GetWindowIDs().Count);
                        }

                        if (ErrorMessagePanel.Visibility == Visibility.Visible)
                        {
                            ErrorMessagePanel.Visibility = Visibility.Collapsed;
                            this.UniversalBar.DisplayRequestButtons();
                        }
                    }
                    else
                    {
                        // Either displaced tile or loaded last session - only need to create a new webbrowser if there is no window id already
                        if (Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]) == -1)
                        {
                            MakeNewWebBrowserPage(false);
                        }

                        if (ErrorMessagePanel.Visibility == Visibility.Visible)
                        {
                            ErrorMessagePanel.Visibility = Visibility.Collapsed;
                        }
                    }

                    // Load the webpage in the web browser control
                    isTranslateRequest = false;

                    // The window is made visible before Navigate is called, and the progress bar
                    // is shown afterwards. UrlProgressBar_Show checks the active tab's stopped
                    // state, so it needs the navigation to have started.
                    App.ProxyWindow.Visibility = Visibility.Visible;
                    App.ProxyWindow.Navigate(requestUri);

                    UrlProgressBar_Show();
                }
                else
                {
                    MessageBox.Show(Labels.InvalidURLMessageBoxMessage, Labels.InvalidURLMessageBoxTitle, MessageBoxButton.OK);
                }
            }
        }

        /// <summary>
        /// Does nothing when the bar, its progress bar or the proxy window is missing, or when the
        /// active tab reports it has stopped. Otherwise the stop button is always shown.
        /// </summary>
        private void UrlProgressBar_Show()
        {
            if (this.UniversalBar != null && this.UniversalBar.GetProgressBar() != null && App.ProxyWindow != null && !App.ProxyWindow.GetActiveTabState().Stopped())
            {
                this.UniversalBar.GetProgressBar().IsIndeterminate = true;
                // The progress bar stays hidden while the address box has focus, so it does not
                // cover typing. The stop button above is still shown.
                if (!this.UniversalBar.EnterURLBoxFocused) // Ok, only if the user didn't move fast
                {
                    this.UniversalBar.GetProgressBar().Visibility = Visibility.Visible;
                }
                ShowStopButton();
            }
        }

        /// <summary>
        /// Resets the progress bar to indeterminate as well as collapsing it, so the next
        /// UrlProgressBar_Show starts from the same mode.
        /// </summary>
        private void UrlProgressBar_Hide()
        {
            if (this.UniversalBar != null && this.UniversalBar.GetProgressBar() != null)
            {
                this.UniversalBar.GetProgressBar().IsIndeterminate = true;
                this.UniversalBar.GetProgressBar().Visibility = Visibility.Collapsed;
                ShowMultiWindowButton();
            }
        }

        /// <summary>
        /// Despite its name, this shows the bar's refresh button.
        /// </summary>
        private void ShowMultiWindowButton()
        {
            this.UniversalBar.ShowRefreshButton();
        }


        private void ShowStopButton()
        {
            this.UniversalBar.ShowStopButton();
        }

        /// <summary>
        /// Keeps isSavePageIconVisible in step with the icon and switches the icon padding between
        /// both sides, when the icon is visible, and right only.
        /// </summary>
        private void SavedPageDisplayIcon(bool showIcon)
        {
            if (showIcon)
            {
                this.UniversalBar.GetSavedPageIcon().Visibility = Visibility.Visible;
                this.UniversalBar.PadLeftAndRightIcons();
                
                isSavePageIconVisible = true;
            }
            else
            {
                this.UniversalBar.GetSavedPageIcon().Visibility = Visibility.Collapsed;
                this.UniversalBar.PadRightIconsOnly();

                isSavePageIconVisible = false;
            }
        }

        #endregion Web Browser Event Handlers and Popup

        #region DB Helper Methods

        /// <summary>
        /// Both strings must be non-blank. The in-memory list used as the address box's
        /// autocomplete source grows only when the database reports the insert succeeded, which
        /// keeps the two in step.
        /// </summary>
        private void AddHistoryItem(string url, string displayTitle)
        {
            if (!string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(displayTitle))
            {
                if (App.GetMagazineDBContext().AddHistoryItem(url, displayTitle, string.Empty, 0, 0))
                {
                    this.HistoryItems.Add(
                        new HistoryItem() { 
                            FullUrl = url,
                            DisplayTitle = displayTitle,
                            RssUrl = string.Empty });
                }                
            }
        }

        private void AddToVisited(string title, string url, string domain)
        {
            // Records one visit for the domain, using 1 as the count and 0 plus an empty string
            // for the remaining fields.
            App.GetDBContext().AddVisitedItem(title, url, domain, 1, 0, string.Empty);
        }

        private bool CheckIsMostVisited(string domain)
        {
            // Asks whether the domain ranks within the top 15 visited sites among those stored
            // without a thumbnail.
            return App.GetDBContext().IsTopVisitedSiteNoThumbnail(domain, 15);
        }

        private void persistDBChanges()
        {
            App.PersistToDB();                  //Persist Elvelix Database
            App.PersistToMagazineDB();          //Persist Elvelix Magazine Database
        }

        #endregion DB Helper Methods

        #region Universal Bar

        /// <summary>
        /// The bar calls this after a page transition. The URL "MultiTab" opens the tab view. A
        /// new-window request opens a tab first so the load lands in it. Any other URL is shown in
        /// the bar and loaded in the current tab.
        /// </summary>
        private void UniversalBar_NavigationCallback(object sender, UniversalBarEventArgs e)
        {
            if (e != null && e.navigationRequired)
            {
                if (e.url.Equals("MultiTab"))
                {
                    ExpandMultiTabWindow(true);
                }
                else if (e.loadInNewWindow)
                {
                    ProxyWindowNewTabEvent( sender, new ProxyWindowEventArgs() { loadInNewWindow = e.loadInNewWindow });
                    WebBrowser_LoadPage(e.url);
                }
                else
                {
                    this.UniversalBar.UpdateURLBarText(e.url);
                    WebBrowser_LoadPage(e.url);
                }
            }

            // The menu depends on the view: the tab view hides the address panel, a pending
            // offline page gets the base items, and a normal page gets the page items.
            if (viewingTabs)
            {
                HideAddressPanel();
            }
            else if (!String.IsNullOrWhiteSpace(offlinePageArgs[0]))
            {
                PopulateBaseMenuItems(); // Always populate here, so that we have valid items for saved pages to which have no path to here
            }
            else
            {
                PopulatePageMenuItems();
            }

            // Set the View Model / DataContext
            // - Set on subsequent constructions even if the items are not specified to avoid out of scope NullReference
            this.UniversalBar.GetEnterURLTextBox().ItemsSource = this.HistoryItems;
            this.UniversalBar.GetEnterURLTextBox().TextFilter += UrlUtils.TextFilterUrls;

            // Display the navigation buttons automatically upon going to a new page
            this.UniversalBar.DisplayRequestButtons();
            this.UniversalBar.ShowRefreshButton();
            this.UniversalBar.PadRightIconsOnly();

            // offlinePageArgs holds the saved content at index 0, its URL at 1 and its title at 2.
            // A blank index 0 means no offline page is waiting.
            if (!String.IsNullOrWhiteSpace(offlinePageArgs[0]))
            {

                try
                {
                    if (!String.IsNullOrWhiteSpace(offlinePageArgs[1])) // URL
                    {
                        this.UniversalBar.UpdateURLBarText(offlinePageArgs[1]);
                    }

                    // A blank title becomes the default page title before the page is handed to
                    // the proxy window.
                    if (String.IsNullOrWhiteSpace(offlinePageArgs[2]))
                    {
                        offlinePageArgs[2] = Labels.DefaultPageTitle; // No title, make sure we have default title
                    }

                    // Only display an offline page if there is a current window to display it in. webbrowser control is already there before this.
                    if (PhoneApplicationService.Current.State.ContainsKey("CurrentProxyWindowId"))
                    {
                        int windowId = Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]);

                        // Create new window if there is not one there already
                        if (windowId == -1)
                        {
                            // The ID is read again after creation. If it is still -1, the offline
                            // page is not shown, but the chrome below is still switched to
                            // saved-page mode.
                            MakeNewWebBrowserPage(false);
                            windowId = Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]);
                        }

                        if (windowId != -1)
                        { // Add a ProxyWindow Page History entry and make it AppVisible for an offline WebPage. Page contents are passed in already here
                            // Adds an offline entry to the window's history from the content
                            // already held in offlinePageArgs, without a network request.
                            App.ProxyWindow.NavigateToOfflinePage(offlinePageArgs[0], offlinePageArgs[2], offlinePageArgs[1], true);
                        }
                    }

                    UrlProgressBar_Hide();
                    ShowAddressPanel(false);

                    SavedPageDisplayIcon(true);
                    // Saving a page that is itself a saved copy is not offered.
                    this.DisableMenuItem(Labels.SaveOfflineMenuItemLabel);
                }
                catch(Exception) 
                {
                }
                finally
                {
                    // Clear values.
                    offlinePageArgs = new string[] { string.Empty, string.Empty, string.Empty};
                }
            }

            if (!String.IsNullOrWhiteSpace(this.magazineUrl))
            {
                // A magazine URL goes through the same load path as typed text, including the
                // secure-token deferral.
                this.WebBrowser_LoadPage(this.magazineUrl);
            }

            // Display number of windows opened, in tab icon
            if (App.ProxyWindow != null)
            {
                // With no proxy window the tab counter reads 0.
                this.UniversalBar.SetNumberOfAvailableWindows(App.ProxyWindow.GetWindowIDs().Count);
            } else
            {
                this.UniversalBar.SetNumberOfAvailableWindows(0);
            }

            this.universalBarInitialized = true;
        }

        /// <summary>
        /// Only the Enter key acts. One literal code opens the backdoor settings page. Any other
        /// non-blank text is recorded trimmed in userEnteredUrl, but the untrimmed text is what
        /// gets loaded.
        /// </summary>
        private void EnterURLTextBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (this.UniversalBar.GetEnterURLTextBox().Text == "#BACKDOOR_CODE_PLACEHOLDER")
                {
                    NavigationService.Navigate(new Uri("/Views/BackdoorSettingsPage.xaml", UriKind.Relative));
                }
                else if (this.UniversalBar.GetEnterURLTextBox().Text.Trim().Length > 0)
                {
                    isUserEnteredUrl = true;
                    userEnteredUrl = this.UniversalBar.GetEnterURLTextBox().Text.Trim();

                    // Don't want the keyboard come back up
                    this.WebBrowser_LoadPage(this.UniversalBar.GetEnterURLTextBox().Text);
                    // Moving focus to the page takes it off the address box, which also lets
                    // UrlProgressBar_Show display the progress bar.
                    this.Focus();
                }
            }
        }

        private void ApplicationBar_StartPage_Click(object sender, EventArgs e)
        {
            ShowAddressPanel(false);
            // Hides the address panel before going to the start page so it is not left showing on
            // return.
            NavigationService.Navigate(new Uri("/Views/MainPage.xaml", UriKind.Relative));
        }

        private void ApplicationBar_PinToStart_Click(object sender, EventArgs e)
        {
            AnalyticsUtils.LogEvent("Page Pinned to Start");

            string contentLocation = App.ProxyWindow.CurrentContentLocation();
            string title = App.ProxyWindow.CurrentPageTitle();
            // Ticks far exceed the int range, so in the default unchecked context the cast keeps
            // the low 32 bits and the ID can be negative. The same ID goes to both the tile and
            // the database row.
            int lastTileId = (int)DateTime.Now.ToUniversalTime().Ticks;
            // The thumbnail is stored under /Shared/ShellContent, named from the page title and
            // made unique, and the tile refers to it with the "isostore:" prefix.
            string localImageUri = IsolatedStorageUtils.TruncateAndMakeUniqueFileName("/Shared/ShellContent/" + IsolatedStorageUtils.TextToValidFileName(title) + ".jpg", true);
            
            
            // The page thumbnail is captured at 320 and saved before the tile is created, so the
            // tile's image path points to an existing file.
            ImageUtils.SaveImage(App.ProxyWindow.Thumbnail(320), localImageUri, false);

            TileUtils.CreatePinnedSiteTile(contentLocation, lastTileId, title, "isostore:" + localImageUri);
            App.GetDBContext().AddTileItem(contentLocation, lastTileId);
        }

        /// <summary>
        /// Asks for confirmation only when the saved-page icon is visible. Cancelling keeps the
        /// saved copy on screen.
        /// </summary>
        private void ApplicationBar_Refresh_Click(object sender, EventArgs e)
        {
            if (this.UniversalBar.GetSavedPageIcon().Visibility == Visibility.Collapsed || 
                MessageBox.Show(Labels.SaveOfflineReloadButtonMessage, Labels.SaveOfflineReloadButtonTitle, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // With no current window (-1) there is nothing to reload. Otherwise the active
                // tab's location goes back through WebBrowser_LoadPage, including its search and
                // scheme handling.
                if (Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]) != -1)
                {
                    string url = App.ProxyWindow.GetActiveTabState().ContentLocation;
                    ShowAddressPanel(false);
                    WebBrowser_LoadPage(url);
                }
            }
        }

        private void ApplicationBar_Settings_Click(object sender, EventArgs e)
        {
            // Each menu action like this one returns the bar to its viewable entry state before
            // leaving the page or launching something.
            this.UniversalBar.ToEntryBarViewable(false);
            NavigationService.Navigate(new Uri("/Views/SettingsPage.xaml", UriKind.Relative));
        }

        private void ApplicationBar_Feedback_Click(object sender, EventArgs e)
        {
            this.UniversalBar.ToEntryBarViewable(false);

            App.LaunchFeedback();
        }

        private void ApplicationBar_About_Click(object sender, EventArgs e)
        {
            this.UniversalBar.ToEntryBarViewable(false);
            NavigationService.Navigate(new Uri("/Views/AboutPage.xaml", UriKind.Relative));
        }

        private void ApplicationBar_DataSavings_Click(object sender, EventArgs e)
        {
            this.UniversalBar.ToEntryBarViewable(false);
            NavigationService.Navigate(new Uri("/Views/DataSavingsPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Any exception, for example a content location that is not an absolute URI, is caught, so
        /// sharing then does nothing.
        /// </summary>
        private void ApplicationBar_Share_Click(object sender, EventArgs e)
        {
            try
            {
                AnalyticsUtils.LogEvent("Page Shared");

                ShareLinkTask shareLinkTask = new ShareLinkTask();

                shareLinkTask.Title = App.ProxyWindow.GetActiveTabState().PageTitle;
                shareLinkTask.LinkUri = new Uri(App.ProxyWindow.GetActiveTabState().ContentLocation, UriKind.Absolute);
                shareLinkTask.Message = string.Empty;

                shareLinkTask.Show();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Saves the active tab's page for offline viewing. If copies of the same URL already
        /// exist, the user is asked to overwrite first.
        /// </summary>
        private void ApplicationBar_SavePage_Click(object sender, EventArgs e)
        {
            AnalyticsUtils.LogEvent("Offline Page Saved");

            this.UniversalBar.ToEntryBarViewable(false);
            
            string url = App.ProxyWindow.GetActiveTabState().ContentLocation;
            
            // Look up earlier saved copies of this URL
            IOrderedQueryable<OfflineItem> savedPages = from OfflineItem oItem in App.GetDBContext().OfflineItems
                    where oItem.Url == url
                    orderby oItem.OfflineItemId descending
                    select oItem;

            bool requestSave = true;

            if (savedPages.Count() > 0)
            {
                requestSave = MessageBox.Show(Labels.SaveOfflineOverwriteMessage, Labels.SaveOfflineOverwriteTitle, MessageBoxButton.OKCancel) == MessageBoxResult.OK;
            }

            // Should the MessageBox still tell the user to save the page.
            if (requestSave)
            {
                int currentWindowId = Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]);

                string title = App.ProxyWindow.GetActiveTabState().PageTitle;

                // The returned ID becomes the saved file's name. A negative value skips the save,
                // but the refresh flag and the toast below still run.
                int fileForSave = App.GetDBContext().AddOfflineItem(title, url, DateTime.Now);
                
                if (fileForSave >= 0)
                {
                    App.ProxyWindow.savePage(fileForSave.ToString());
                }

                // Offline listing will be out of date after save
                App.offlineRequiresRefresh = true;
                // The toast is posted through the Dispatcher, so it appears after this handler
                // returns.
                Dispatcher.BeginInvoke(() =>
                {
                    resetToastState( true );
                    ToastMessageMessage.Text = Labels.PageSavedToast;
                    MessageSlideIn( ToastMessagePopup );
                });
            }
        }

        #endregion Universal Bar
    }
}
