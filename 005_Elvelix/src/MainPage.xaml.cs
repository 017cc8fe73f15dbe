/*
 * Runs the browser's start page: a pivot of quick links (most-visited sites plus a generated
 * data-savings tile), saved offline pages, and a magazine of RSS feeds, all shown through
 * properties that raise PropertyChanged. The constructor first checks the device and the EULA,
 * then starts device-token, blacklist and feed preloading on background threads. OnNavigatedTo
 * hooks the UniversalBar's events, which OnNavigatedFrom unhooks, and runs database setup on a
 * worker thread that passes list refreshes back to the Dispatcher. Downloaded feeds reach
 * FeedsRetrieved, which stores their content in isolated storage and updates the magazine
 * database. A static DispatcherTimer and the static currentRefreshRssOrder cursor drive Wi-Fi
 * precaching one feed at a time, and both are shared by all page instances.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Net.NetworkInformation;
using Nokia.Browsing.Services.Controls.Elvelix;
using Elvelix.Models;
using Elvelix.Resources;
using System.Windows.Threading;
using Elvelix.Utilities;
using Microsoft.Phone.Info;
using System.Threading;
using Elvelix.Views;
using Elvelix.Utilities.Converters;
using MagazineTileControl;

namespace Elvelix
{
    public partial class MainPage : PhoneApplicationPage, INotifyPropertyChanged
    {
        /// <summary>
        /// The list lives in a static field on App, not on the page, so it survives when the page
        /// is rebuilt. The setter raises PropertyChanged only when a different collection instance
        /// is assigned. Adding to or removing from the existing collection goes through its own
        /// CollectionChanged instead.
        /// </summary>
        public ObservableCollection<VisitedItem> VisitedItems
        {
            get { return App._visitedItems; }
            set
            {
                if (App._visitedItems != value)
                {
                    App._visitedItems = value;
                    NotifyPropertyChanged("VisitedItems");
                }
            }
        }

        /// <summary>
        /// Follows the same App-backed pattern as VisitedItems. This collection also becomes the
        /// autocomplete source of the URL box once the bar exists.
        /// </summary>
        public ObservableCollection<HistoryItem> HistoryItems
        {
            get { return App._historyItems; }
            set
            {
                if (App._historyItems != value)
                {
                    App._historyItems = value;
                    NotifyPropertyChanged("HistoryItems");
                }
            }
        }

        /// <summary>
        /// App-backed like the other lists. RefreshOffline replaces the whole instance, so the
        /// setter notifies on every reload.
        /// </summary>
        public ObservableCollection<OfflineItem> OfflineItems
        {
            get { return App._offlineItems; }
            set
            {
                if (App._offlineItems != value)
                {
                    App._offlineItems = value;
                    NotifyPropertyChanged("OfflineItems");
                }
            }
        }

        /// <summary>
        /// Unlike the three App-backed lists, this one is kept per page instance. A new MainPage
        /// therefore starts with null, and initializeAndPopulateDatabase loads it through
        /// RefreshRss.
        /// </summary>
        private ObservableCollection<RssItem> _rssItems;

        public ObservableCollection<RssItem> RssItems
        {
            get { return _rssItems; }
            set
            {
                if (_rssItems != value)
                {
                    _rssItems = value;
                    NotifyPropertyChanged("RssItems");
                }
            }
        }

        // Current orientation of the page
        private PageOrientation currentOrientation;
        /// <summary>
        /// There is one menu set per pivot, and all three are rebuilt in every OnNavigatedTo. Each
        /// set holds its own delete action followed by data usage, settings and feedback.
        /// </summary>
        private UniversalBarMenuItems visitedItems;
        private UniversalBarMenuItems offlineItems;
        private UniversalBarMenuItems rssItems;
        /// <summary>
        /// Points at the menu set of the active pivot. ContractURLTextBox and back navigation use
        /// it to restore the bar menu after the URL box has cleared it.
        /// </summary>
        private UniversalBarMenuItems currentItems;
        // Initialized booloean used for making sure the UniversalBar is initialized before tons of things
        private bool universalBarInitialized;

        // Popup shown on first load to accept EULA
        private Popup eulaPopup;

        // Popup shown on first load - after EULA accepted - to view how to use the app
        private Popup tipsPopup;
        // Control that serves as the eula popup.  Is controlled by the Eula pop up.
        private EulaPopupControl eulaPopupControl;
        // Control that serves as the tips popup.  Is controlled by the Eula pop up.
        private TipsPopupControl tipsPopupControl;

        /// <summary>
        /// Precaching cursor shared by all page instances. 0 means start from the first row, a
        /// positive value is the RssOrder of the feed last requested, and -1 means the pass has run
        /// out of rows.
        /// </summary>
        private static int currentRefreshRssOrder;
        /// <summary>
        /// Created once and reused by later pages. Each tick starts one precache step and then
        /// stops the timer, so it fires once per Start.
        /// </summary>
        private static DispatcherTimer magazineRefreshTimer;
        /// <summary>
        /// True only between the URL box's GotFocus and LostFocus. EnterURLTextBox_DropDownOpening
        /// cancels the dropdown whenever it is false.
        /// </summary>
        private bool enterURLTextBoxFocused = false;

        // -- INITIALIZATION =====================================================

        public MainPage()
        {
            InitializeComponent();

            // Binding to this page lets XAML reach VisitedItems, OfflineItems, HistoryItems and
            // RssItems directly.
            DataContext = this;

            // It checks to make sure the manufacter of the device is Nokia, and not some other OEM that has released the appropriate combo of hardware to meet our APIs
            var deviceManufacturer = DeviceStatus.DeviceManufacturer.ToLower();
            // On a mismatch, a full-screen message popup opens and the constructor returns at
            // once. None of the EULA, timer, token or preload setup below runs for that instance.
            if (!deviceManufacturer.Equals("nokia"))
            {
                Popup popup = new Popup();

                popup.Height = 800;
                popup.Width = 480;

                popup.VerticalOffset = 0;

                UnsupportedDevicePopupControl unsupportedDeviceMessage = new UnsupportedDevicePopupControl();

                popup.Child = unsupportedDeviceMessage;

                popup.IsOpen = true;
                return;
            }

            // First launch path. The EULA popup covers the 480x800 portrait screen, and everything
            // chained to acceptance (tips, device token, blacklist and starter feeds) runs only
            // from the EulaAccepted handler.
            if (!App.AppSettings.UserHasAcceptedEULA)
            {
                eulaPopup = new Popup();

                eulaPopup.Height = 800;
                eulaPopup.Width = 480;

                eulaPopup.VerticalOffset = 0;

                eulaPopupControl = new EulaPopupControl();

                eulaPopup.Child = eulaPopupControl;

                eulaPopup.IsOpen = true;

                AnalyticsUtils.UpdateCurrentScreen("Eula");

                this.eulaPopupControl.EulaAccepted += delegate
                {
                    // Acceptance is saved before the popup closes, so the next construction takes
                    // the accepted branch near the end of the constructor instead.
                    App.AppSettings.UserHasAcceptedEULA = true;
                    this.eulaPopup.IsOpen = false;

                    tipsPopup = new Popup();

                    tipsPopup.Height = 800;
                    tipsPopup.Width = 1920;

                    tipsPopup.VerticalOffset = 0;
                    tipsPopup.HorizontalOffset = 0;

                    tipsPopupControl = new TipsPopupControl();

                    tipsPopup.Child = tipsPopupControl;

                    tipsPopup.IsOpen = true;

                    // Dismissing the tips re-enables the URL box keyboard only if
                    // UniversalBar_NavigationCallback has already set universalBarInitialized. It
                    // then reapplies the layout for the stored orientation.
                    tipsPopupControl.DismissTips += delegate
                    {
                        if (universalBarInitialized)  // This is neccessary because UniversalBar may not exist all the time
                        {
                            UniversalBar.EnableKeyboard();
                        }
                        App.AppSettings.FirstTimeTipsViewComplete = true;
                        tipsPopup.IsOpen = false;

                        // The test checks only the Portrait bit, so PortraitUp and PortraitDown
                        // also take the portrait branch. Any other value, including None, is
                        // treated as landscape.
                        if ((this.currentOrientation & Microsoft.Phone.Controls.PageOrientation.Portrait) == Microsoft.Phone.Controls.PageOrientation.Portrait)
                        {
                            this.arrangePortraitOrientation();
                        }
                        else
                        {
                            this.arrangeLandscapeOrientation();
                        }
                    };

                    // The accepted-EULA branch further down was skipped at construction, so the
                    // device-token request is made here instead.
                    PreloadSecureDeviceId();

                    // The endpoint is assigned before GetBlacklist starts on its own thread.
                    App.AppSettings.magazineDomainBlackList.NwtServerTcp = new DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspRequestPort);
                    // Run this on a background thread so that the UI doesn't hang, because the app will probably have started requesting feeds in WiFiPrecacheRss before the blacklist is retrieved
                    Thread BlacklistThread = new Thread(new ThreadStart(GetBlacklist));
                    BlacklistThread.Name = "GetBlacklist";
                    BlacklistThread.Start();

                    // Fetches the fixed starter feeds. Successful results flow into
                    // FeedsRetrieved.
                    Thread PreloadRssThread = new Thread(new ThreadStart(PreloadRss));
                    PreloadRssThread.Name = "PreloadRss";
                    PreloadRssThread.Start();
                };
            }

            // Because the timer is static, only the first MainPage creates it and hooks Tick. A
            // second += on a reused timer would add a second handler.
            if (magazineRefreshTimer == null)
            {
                magazineRefreshTimer = new DispatcherTimer();
                magazineRefreshTimer.Tick += new EventHandler(WiFiPrecacheTimer_Tick);
                magazineRefreshTimer.Interval = TimeSpan.FromSeconds(App.AppSettings.mc_WiFiPrecacheTimerValue);
            }

            // For returning users, a device token is requested if one is missing. On Wi-Fi or
            // Ethernet with precaching enabled, the timer starts only while the cursor is 0. A
            // cursor of -1 (pass finished) or a positive value (pass running) keeps it stopped
            // until a construction on another network type resets the cursor to 0.
            if (App.AppSettings.UserHasAcceptedEULA == true)
            {
                PreloadSecureDeviceId();

                if (NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || NetworkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    if (App.AppSettings.EnableRssWifiPrecache)
                    {
                        if (MainPage.magazineRefreshTimer != null)
                        {
                            if (currentRefreshRssOrder == 0)  // If we're not in the middle of precaching the magazine already
                            {
                                MainPage.magazineRefreshTimer.Start();
                            }
                        }
                    }
                }
                else
                {
                    currentRefreshRssOrder = 0;  // If we are on another network type, then the RSS should start over precaching at 0 when the network type changes back
                }
            }
        }

        /// <summary>
        /// SecureTokenUpdater handlers attached in PreloadSecureDeviceId. Each stores its value in
        /// app settings and then removes itself, so each subscription delivers one value.
        /// </summary>
        public void UpdateNewDeviceIdEvent(object sender, string aData)
        {
            App.AppSettings.AcaDeviceId = aData; // If we ever get a new ID, we need to update our local app setting
            App.AppSettings.secureTokenUpdater.NewDeviceId -= new SecureTokenUpdater.SecureTokenUpdaterEventHandler(UpdateNewDeviceIdEvent);
        }

        /// <summary>
        /// Runs on the GetBlacklist thread started from the EULA handler, using the connection
        /// manager from App.
        /// </summary>
        public void GetBlacklist()
        {
            App.AppSettings.magazineDomainBlackList.LoadList(App.GetConnectionManager());
        }

        public void UpdateNewDeviceKeyEvent(object sender, string aData)
        {
            App.AppSettings.AcaDeviceKey = aData; // If we ever get a new key, we need to update our local app setting
            App.AppSettings.secureTokenUpdater.NewDeviceKey -= new SecureTokenUpdater.SecureTokenUpdaterEventHandler(UpdateNewDeviceKeyEvent);
        }

        public void UpdateNewDeviceUtcEvent(object sender, String aData)
        {
            // A value that is not a whole number makes Convert.ToInt64 throw FormatException
            // before the handler removes itself.
            App.AppSettings.AcaDeviceUTC = Convert.ToInt64(aData); // If we ever get a new utc, we need to update our local app setting
            App.AppSettings.secureTokenUpdater.NewDeviceUTC -= new SecureTokenUpdater.SecureTokenUpdaterEventHandler(UpdateNewDeviceUtcEvent);
        }

        /// <summary>
        /// Fired when the token exchange completes. It clears the proxy window's pending flag when
        /// a proxy window exists, then unsubscribes.
        /// </summary>
        public void SecureIdRequestPending(object sender, string aData)
        {
            if ((App.ProxyWindow != null))
            {
                App.ProxyWindow.SecureIdRequestPending = false;
            }
            App.AppSettings.secureTokenUpdater.NewDeviceUpdateComplete -= new SecureTokenUpdater.SecureTokenUpdaterEventHandler(SecureIdRequestPending);
        }

        /// <summary>
        /// Used to initialize database and populate database for first time users. 
        /// This method switches to the UI thread using the Dispatcher in order to adjust the UI.
        /// </summary>
        private void initializeAndPopulateDatabase()
        {
            // On the very first run, default start-page data is added, the magazine context is
            // opened, both databases are saved and a magazine folder is created. Setting
            // IsMagazineDBMigrated here keeps the migration block below from running on a fresh
            // install.
            if (App.AppSettings.IsFirstRun)
            {
                App.AppSettings.IsFirstRun = false;
                App.GetDBContext().AddDefaultStartPageData();
                App.GetMagazineDBContext();

                App.PersistToDB();
                App.PersistToMagazineDB();

                using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    iso.CreateDirectory("magazine");
                }

                App.AppSettings.IsMagazineDBMigrated = true;
            }

            if (App.AppSettings.IsMagazineDBMigrated == false) // Metadata wasn't partitioned previously, migratedb lets us parition the data off of the main thread
            {
                // Show the loading panel
                Deployment.Current.Dispatcher.BeginInvoke(() => { InitializationPanel.Visibility = System.Windows.Visibility.Visible; });

                // Migrate the database
                try
                {
                    // Any migration error is swallowed and the flag below is still set, so
                    // migration is attempted at most once.
                    App.GetMagazineDBContext().MigrateDatabase();
                }
                catch
                {
                }

                // Hide the loading panel
                Deployment.Current.Dispatcher.BeginInvoke(() => { InitializationPanel.Visibility = System.Windows.Visibility.Collapsed; });

                App.AppSettings.IsMagazineDBMigrated = true;
            }
            // Update history items
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                // This method runs on InitializeAndPopulateDatabaseThread, so everything that
                // touches bound collections and controls is queued to the UI thread here.
                try
                {
                    HistoryItem[] gotHistoryItems;

                    App.GetMagazineDBContext().GetAllHistoryItems(out gotHistoryItems);
                    HistoryItems = new ObservableCollection<HistoryItem>(gotHistoryItems);

                    // The URL box can only be configured after UniversalBar_NavigationCallback has
                    // set universalBarInitialized. Until then that callback assigns the same
                    // source and filter itself.
                    if (universalBarInitialized)
                    {
                        UniversalBar.GetEnterURLTextBox().ItemsSource = HistoryItems;

                        ElvelixAutoCompleteBox enterURLTextBox = UniversalBar.GetEnterURLTextBox();
                        // Delegate.Combine chains UrlUtils.TextFilterUrls onto whatever filter is
                        // already set rather than replacing it.
                        enterURLTextBox.TextFilter = (AutoCompleteFilterPredicate<string>)Delegate.Combine(enterURLTextBox.TextFilter, new AutoCompleteFilterPredicate<string>(UrlUtils.TextFilterUrls));
                    }

                    // Each list is reloaded from the database only when it is flagged stale or has
                    // never been loaded. Otherwise the existing collection is shown again.
                    if (App.visitedRequiresRefresh || VisitedItems == null)
                    {
                        RefreshVisited();
                    }
                    else
                    {
                        UpdateVisitedListVisibility();
                    }

                    if (App.offlineRequiresRefresh || OfflineItems == null)
                    {
                        RefreshOffline();
                    }
                    else
                    {
                        UpdateOfflineListVisibility();
                    }

                    if (App.rssRequiresRefresh || RssItems == null)
                    {
                        RefreshRss();
                    }
                    else
                    {
                        magazineList.ItemsSource = RssItems;
                    }

                    DisplayMagazineTip();
                }
                catch (ObjectDisposedException)
                {
                    // This means that the page was changed before this code could finish executing, so do nothing since we don't need to refresh items anymore
                }
                catch (Exception e)
                {
                    // A message beginning with this text triggers a migration of the main database
                    // and a full rerun of this method, this time on the UI thread. Any other
                    // exception is dropped.
                    if (e.Message.StartsWith("The column name is not valid."))
                    {
                        App.GetDBContext().MigrateDatabase();
                        initializeAndPopulateDatabase();
                    }
                }
            });
        }

        /// <summary>
        /// Sleeps 2 seconds on the calling thread before queuing the update message box to the UI
        /// thread. Called on the UI thread, that Sleep would freeze the page for those 2 seconds.
        /// </summary>
        void DeferredShowUpdateAvailableMessage()
        {
            Thread.Sleep(2000);

            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(Labels.UpdateNotificationMessageBoxMessage, Labels.UpdateNotificationMessageBoxTitle, MessageBoxButton.OK);
            });
        }

        // -- NAVIGATION =====================================================

        /// <summary>
        /// Occurs when the page navigated away from (after)
        /// </summary>
        /// <param name="e">Information about the event that occurred</param>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Every handler added in OnNavigatedTo is removed here. Delegates compare by target
            // and method, so the newly built delegates match the ones that were added. Without the
            // removal, each return to the page would add another copy of every handler.
            UniversalBar.AutoCompleteBoxKeyUp -= new KeyEventHandler(this.EnterURLTextBox_KeyUp);
            UniversalBar.AutoCompleteBoxGotFocus -= new RoutedEventHandler(this.EnterURLTextBox_GotFocus);
            UniversalBar.AutoCompleteBoxSelectionChanged -= EnterURLTextBox_SelectionChanged;
            UniversalBar.AutoCompleteBoxLostFocus -= new RoutedEventHandler(this.EnterURLTextBox_LostFocus);
            UniversalBar.AutoCompleteBoxDropDownOpening -= new RoutedPropertyChangingEventHandler<bool>(this.EnterURLTextBox_DropDownOpening);
            UniversalBar.MultiTabSelectionWindowButtonClicked -= new RoutedEventHandler(this.UrlBarMultiWindowButton_Click);
            UniversalBar.MenuButtonClicked -= new EventHandler<System.Windows.Input.GestureEventArgs>(this.UrlBarMenuButton_Click);
            UniversalBar.PageTransitionCallback -= new global::UniversalBar.UniversalBar.UniversalBarEventHandler(this.UniversalBar_NavigationCallback);
            UniversalBar.MenuItemClicked -= MenuItem_Tap;

            // Before leaving, the bar is switched to its request-button layout with the refresh
            // button, right padding and full screen enabled.
            UniversalBar.DisplayRequestButtons();
            UniversalBar.ShowRefreshButton();
            UniversalBar.PadRightIconsOnly();

            UniversalBar.IsFullScreenEnabled = true;

            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Occurs when framework content is being reloaded after a navigation
        /// </summary>
        /// <param name="e">Information about the event that occurred</param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Mirrors OnNavigatedFrom, so each handler added here needs a matching removal there.
            UniversalBar.AutoCompleteBoxKeyUp += new KeyEventHandler(this.EnterURLTextBox_KeyUp);
            UniversalBar.AutoCompleteBoxGotFocus += new RoutedEventHandler(this.EnterURLTextBox_GotFocus);
            UniversalBar.AutoCompleteBoxSelectionChanged += EnterURLTextBox_SelectionChanged;
            UniversalBar.AutoCompleteBoxLostFocus += new RoutedEventHandler(this.EnterURLTextBox_LostFocus);
            UniversalBar.AutoCompleteBoxDropDownOpening += new RoutedPropertyChangingEventHandler<bool>(this.EnterURLTextBox_DropDownOpening);
            UniversalBar.MultiTabSelectionWindowButtonClicked += new RoutedEventHandler(this.UrlBarMultiWindowButton_Click);
            UniversalBar.MenuButtonClicked += new EventHandler<System.Windows.Input.GestureEventArgs>(this.UrlBarMenuButton_Click);
            UniversalBar.PageTransitionCallback += new global::UniversalBar.UniversalBar.UniversalBarEventHandler(this.UniversalBar_NavigationCallback);
            UniversalBar.MenuItemClicked += MenuItem_Tap;

            UniversalBar.IsFullScreenEnabled = false;
            App.updateDataSavingsPercent();

            UniversalBar.PageTransitionEventArgs = null;
            // When returning with the bar already set up, this restores the main-page bar layout,
            // menu set and window count, then reloads only the stale quick-link and offline lists.
            // The magazine is reloaded unconditionally.
            if (e.NavigationMode == NavigationMode.Back && universalBarInitialized)
            {
                UniversalBar.HideRequestButtons();
                UniversalBar.GetMultiTabSelectionButton().Visibility = Visibility.Visible;
                UniversalBar.GetMenuButtonBorder().Visibility = Visibility.Visible;
                UniversalBar.ClearIconPadding();
                UniversalBar.GetMenuItems().ItemsSource = currentItems;
                if (App.ProxyWindow != null)
                {
                    // The count comes from the proxy window's ID list, and shows zero when there
                    // is no proxy window.
                    UniversalBar.SetNumberOfAvailableWindows(App.ProxyWindow.GetWindowIDs().Count);
                }
                else
                {
                    UniversalBar.SetNumberOfAvailableWindows(0);
                }

                if (App.visitedRequiresRefresh || VisitedItems == null)
                {
                    RefreshVisited();
                }
                else
                {
                    UpdateVisitedListVisibility();
                }

                if (App.offlineRequiresRefresh || OfflineItems == null)
                {
                    RefreshOffline();
                }
                else
                {
                    UpdateOfflineListVisibility();
                }

                RefreshRss();
            }
            else if (e.NavigationMode == NavigationMode.New)
            {
                // Check to see if the URI to open has the explicit parameter to open the "Fullsite" pivot
                string openFullsite = "";
                // TryGetValue sets openFullsite to null when the query has no page parameter, so
                // the comparison fails and the pivot stays as it is.
                this.NavigationContext.QueryString.TryGetValue("page", out openFullsite);
                if (openFullsite == "offline")
                {
                    MainPivot.SelectedIndex = Constants.OfflinePagePivotIndex;
                }
            }

            // Create a new thread to do the PrepopulateDatabase so that if it takes a long time, it doesn't stall the app and while the user can still use the app while it loads.
            Thread DBThread = new Thread(new ThreadStart(this.initializeAndPopulateDatabase));
            DBThread.Name = "InitializeAndPopulateDatabaseThread";
            DBThread.Start();

            // The menu sets are rebuilt on each arrival, and the bar picks among them by pivot in
            // UniversalBar_NavigationCallback and Pivot_Changed.
            visitedItems = new UniversalBarMenuItems();
            visitedItems.AddToCollection(Labels.DeleteAllQuickLinksAppBarLabel, new EventHandler(ApplicationBar_DeleteVisited_Click), true);
            visitedItems.AddToCollection(Labels.DataUsageAppBarLabel, new EventHandler(ApplicationBar_DataSavings_Click), true);
            visitedItems.AddToCollection(Labels.SettingsAppBarLabel, new EventHandler(ApplicationBar_Settings_Click), true);
            visitedItems.AddToCollection(Labels.FeedbackLabel, new EventHandler(ApplicationBar_Feedback_Click), true);

            offlineItems = new UniversalBarMenuItems();
            offlineItems.AddToCollection(Labels.DeleteOfflineAppBarLabel, new EventHandler(ApplicationBar_DeleteOffline_Click), true);
            offlineItems.AddToCollection(Labels.DataUsageAppBarLabel, new EventHandler(ApplicationBar_DataSavings_Click), true);
            offlineItems.AddToCollection(Labels.SettingsAppBarLabel, new EventHandler(ApplicationBar_Settings_Click), true);
            offlineItems.AddToCollection(Labels.FeedbackLabel, new EventHandler(ApplicationBar_Feedback_Click), true);

            rssItems = new UniversalBarMenuItems();
            rssItems.AddToCollection(Labels.DeleteMagazineAppBarLabel, new EventHandler(ApplicationBar_DeleteMagazine_Click), true);
            rssItems.AddToCollection(Labels.DataUsageAppBarLabel, new EventHandler(ApplicationBar_DataSavings_Click), true);
            rssItems.AddToCollection(Labels.SettingsAppBarLabel, new EventHandler(ApplicationBar_Settings_Click), true);
            rssItems.AddToCollection(Labels.FeedbackLabel, new EventHandler(ApplicationBar_Feedback_Click), true);

            // currentOrientation is None only before the first arrival. Defaulting to Portrait
            // makes the back-navigation check below choose the portrait layout.
            if (currentOrientation == PageOrientation.None)
            {
                currentOrientation = PageOrientation.Portrait;
            }

            if (e.NavigationMode == NavigationMode.Back)
            {
                if ((this.currentOrientation & Microsoft.Phone.Controls.PageOrientation.Portrait) == Microsoft.Phone.Controls.PageOrientation.Portrait)
                {
                    this.arrangePortraitOrientation();
                }
                else
                {
                    this.arrangeLandscapeOrientation();
                }
            }

            TileUtils.UpdateApplicationTile();

            // Check to see if the URI to open has the explicit parameter to open the "Fullsite" pivot
            string openPivot = "";
            // This runs for every navigation mode, including back, so a page=offline parameter in
            // the current URI selects the offline pivot each time the page is shown.
            this.NavigationContext.QueryString.TryGetValue("page", out openPivot);

            if (openPivot == "offline")
            {
                MainPivot.SelectedIndex = Constants.OfflinePagePivotIndex;
            }

            base.OnNavigatedTo(e);
        }

        private void PhoneApplicationPage_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Called when the phone's back key is pressed (not the UIElement back button)
        /// </summary>
        /// <param name="e">Information about the event that occurred</param>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // If the eula popup is open and the websitepanel is open inside of the popup, close the web site panel
            if (eulaPopup != null)
            {
                if (eulaPopup.IsOpen && eulaPopupControl.IsWebBrowserPanelOpen)
                {
                    eulaPopupControl.HideWebBrowserPanel();
                    e.Cancel = true;
                }
            }

            // An open bar menu is closed instead of leaving the page.
            if (UniversalBar.IsMenuOpen())
            {
                UniversalBar.ToEntryBarViewable(false);
                e.Cancel = true;
            }

            // While InitializationPanel is visible, back is swallowed entirely, so the page stays
            // until the migration step in initializeAndPopulateDatabase collapses the panel.
            if (this.InitializationPanel.Visibility == Visibility.Visible)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Called by the bar once it is set up. The keyboard stays disabled while the EULA or tips
        /// popup is open, the menu set follows the selected pivot, and history becomes the
        /// autocomplete source. universalBarInitialized is set last, and tip dismissal, back
        /// navigation, Pivot_Changed and database setup all check it before touching the bar.
        /// </summary>
        private void UniversalBar_NavigationCallback(object sender, global::UniversalBar.UniversalBarEventArgs e)
        {
            if ((eulaPopup != null && eulaPopup.IsOpen) ||
                (tipsPopup != null && tipsPopup.IsOpen))
            {
                UniversalBar.DisableKeyboard();
            }
            else
            {
                UniversalBar.EnableKeyboard();
            }

            this.UniversalBar.ToEntryBarViewable(false);
            this.UniversalBar.ClearIconPadding();

            this.UniversalBar.HideRequestButtons();
            // A pivot index that matches none of the three constants leaves both the menu source
            // and currentItems unchanged.
            switch (MainPivot.SelectedIndex)
            {
                case Constants.MostVisitedPagePivotIndex:
                    this.UniversalBar.GetMenuItems().ItemsSource = visitedItems;
                    currentItems = visitedItems;
                    break;
                case Constants.OfflinePagePivotIndex:
                    this.UniversalBar.GetMenuItems().ItemsSource = offlineItems;
                    currentItems = offlineItems;
                    break;
                case Constants.MagazinePagePivotIndex:
                    this.UniversalBar.GetMenuItems().ItemsSource = rssItems;
                    currentItems = rssItems;
                    break;
            }
            this.UniversalBar.UpdateURLBarText(Labels.EnterURLTextBoxDefaultText);
            UniversalBar.GetEnterURLTextBox().ItemsSource = HistoryItems;

            ElvelixAutoCompleteBox enterURLTextBox = UniversalBar.GetEnterURLTextBox();
            // As in initializeAndPopulateDatabase, the URL filter is chained onto the existing
            // TextFilter.
            enterURLTextBox.TextFilter = (AutoCompleteFilterPredicate<string>)Delegate.Combine(enterURLTextBox.TextFilter, new AutoCompleteFilterPredicate<string>(UrlUtils.TextFilterUrls));

            if (App.ProxyWindow != null)
            {
                UniversalBar.SetNumberOfAvailableWindows(App.ProxyWindow.GetWindowIDs().Count);
            }
            else
            {
                UniversalBar.SetNumberOfAvailableWindows(0);
            }

            universalBarInitialized = true;
        }

        // -- APP BAR CLICKS =====================================================

        /// <summary>
        /// Application bar settings button clicked.
        /// </summary>
        /// <param name="sender">Information about the source that dispatched the event</param>
        /// <param name="e">Information about the event that occurred</param>
        private void ApplicationBar_Settings_Click(object sender, EventArgs e)
        {
            // Each menu action first returns the bar to its plain entry state, then navigates or
            // acts.
            this.UniversalBar.ToEntryBarViewable(false);
            NavigationService.Navigate(new Uri("/Views/SettingsPage.xaml", UriKind.Relative));

        }

        /// <summary>
        /// Application bar feedback button clicked.
        /// </summary>
        /// <param name="sender">Information about the source that dispatched the event</param>
        /// <param name="e">Information about the event that occurred</param>
        private void ApplicationBar_Feedback_Click(object sender, EventArgs e)
        {
            this.UniversalBar.ToEntryBarViewable(false);
            Elvelix.App.LaunchFeedback();
        }

        // Application bar About button clicked.
        private void ApplicationBar_About_Click(object sender, EventArgs e)
        {
            this.UniversalBar.ToEntryBarViewable(false);
            NavigationService.Navigate(new Uri("/Views/AboutPage.xaml", UriKind.Relative));
        }


        /// <summary>
        /// Application bar datasavings button clicked.
        /// </summary>
        /// <param name="sender">Information about the source that dispatched the event</param>
        /// <param name="e">Information about the event that occurred</param>
        private void ApplicationBar_DataSavings_Click(object sender, EventArgs e)
        {
            this.UniversalBar.ToEntryBarViewable(false);
            NavigationService.Navigate(new Uri("/Views/DataSavingsPage.xaml", UriKind.Relative));

        }

        /// <summary>
        /// Delete-all actions ask with OK/Cancel. Only OK deletes from the database and reloads the
        /// matching list.
        /// </summary>
        private void ApplicationBar_DeleteVisited_Click(object sender, EventArgs e)
        {
            this.UniversalBar.ToEntryBarViewable(false);
            MessageBoxResult confirmationResult =
                MessageBox.Show(Labels.DeleteAllQuickLinksMessageBoxMessage,
                Labels.DeleteAllQuickLinksMessageBoxTitle,
                MessageBoxButton.OKCancel);

            if (confirmationResult == MessageBoxResult.OK)
            {
                App.GetDBContext().deleteAllVisitedItems();
                RefreshVisited();
            }
        }

        private void ApplicationBar_DeleteOffline_Click(object sender, EventArgs e)
        {
            this.UniversalBar.ToEntryBarViewable(false);
            MessageBoxResult confirmationResult =
                MessageBox.Show(Labels.DeleteAllOfflineMessageBoxMessage,
                Labels.DeleteAllOfflineMessageBoxTitle,
                MessageBoxButton.OKCancel);

            if (confirmationResult == MessageBoxResult.OK)
            {
                // The flag is set before deleting, and RefreshOffline clears it again once the
                // list has been reloaded.
                App.offlineRequiresRefresh = true;
                App.GetDBContext().deleteAllOfflineItems();
                RefreshOffline();
            }
        }
        private void ApplicationBar_DeleteMagazine_Click(object sender, EventArgs e)
        {
            this.UniversalBar.ToEntryBarViewable(false);
            MessageBoxResult confirmationResult =
                MessageBox.Show(Labels.DeleteAllRssMessageBoxMessage,
                Labels.DeleteAllRssMessageBoxTitle,
                MessageBoxButton.OKCancel);

            if (confirmationResult == MessageBoxResult.OK)
            {
                MagazineUtils.deleteAllRssItems();
                // The flag stays true only until RefreshRss resets it at its end.
                App.rssRequiresRefresh = true;
                RefreshRss();
            }
        }

        private void OfflineItemDelete_Click(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            // The context menu's DataContext is the offline record it was opened on.
            OfflineItem record = (OfflineItem)menuItem.DataContext;
            MessageBoxResult confirmationResult =
                MessageBox.Show(Labels.DeleteOfflineMessageBoxMessage,
                Labels.DeleteOfflineMessageBoxTitle,
                MessageBoxButton.OKCancel);

            if (confirmationResult == MessageBoxResult.OK)
            {
                this.DeleteOfflineItem(record);
            }
        }

        public void DeleteOfflineItem(OfflineItem record)
        {
            // Removes the page's isolated-storage folder, named by the record's OfflineItemId,
            // together with its contents. It then deletes the database row and reloads the list.
            IsolatedStorageUtils.DeleteFolder(record.OfflineItemId.ToString(), true);

            App.GetDBContext().deleteOfflineItem(record);
            RefreshOffline();
        }
        #region -- URL BAR CLICKS ====================================================

        private void UrlBarMultiWindowButton_Click(object sender, EventArgs e)
        {
            this.RequestPage(new Uri("/Views/WebBrowserPage.xaml?multiWindowSelection=true", UriKind.Relative));
        }

        private void UrlBarMenuButton_Click(object sender, EventArgs e)
        {
            // Toggles the menu: closes it if it is open, otherwise shows the items of
            // currentItems.
            if (UniversalBar.IsMenuOpen())
            {
                UniversalBar.ToEntryBarViewable(false);
            }
            else
            {
                UniversalBar.ShowMenuItems();
            }
        }

        #endregion

        // -- XAML CLICKS ===================================================

        /// <summary>
        /// Occurs when the selected pivot is changed.
        /// </summary>
        /// <param name="sender">Information about the source that dispatched the event</param>
        /// <param name="e">Information about the event that occurred</param>
        private void Pivot_Changed(object sender, RoutedEventArgs e)
        {
            if (UniversalBar.IsMenuOpen())
            {
                UniversalBar.ToEntryBarViewable(false);
            }

            // A SelectedIndex of -1 means nothing is selected, so nothing changes. The menu source
            // changes only once the bar exists, but the analytics screen name is recorded either
            // way.
            switch ((sender as Pivot).SelectedIndex)
            {
                case -1:
                    break;
                case Constants.MostVisitedPagePivotIndex:
                    if (universalBarInitialized)
                    {
                        this.UniversalBar.GetMenuItems().ItemsSource = visitedItems;
                        currentItems = visitedItems;
                    }
                    AnalyticsUtils.UpdateCurrentScreen("MainPageQuickLinks");
                    break;
                case Constants.OfflinePagePivotIndex:
                    if (universalBarInitialized)
                    {
                        this.UniversalBar.GetMenuItems().ItemsSource = offlineItems;
                        currentItems = offlineItems;
                    }
                    AnalyticsUtils.UpdateCurrentScreen("MainPageSavedPages");
                    break;
                case Constants.MagazinePagePivotIndex:
                    if (universalBarInitialized)
                    {
                        this.UniversalBar.GetMenuItems().ItemsSource = rssItems;
                        currentItems = rssItems;
                    }

                    AnalyticsUtils.UpdateCurrentScreen("MainPageMagazine");
                    break;
                default:
                    break;
            }
        }

        private void MagazineHubTile_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            MagazineTile tappedContent = sender as MagazineTile;
            Elvelix.Models.RssItem passedData = (Elvelix.Models.RssItem)tappedContent.DataContext;

            // now navigate to the reading list content
            AnalyticsUtils.LogEvent("Magazine Tile Tapped", null);

            // Ampersands in the feed URL are swapped for a placeholder so they are not read as
            // separators in this page URI's query string. The URL is not otherwise escaped.
            NavigationService.Navigate(new Uri("/Views/MagazinePage.xaml" + "?uri=" + passedData.Url.Replace("&", "_AAAMPERSAND_"), UriKind.Relative));
            
            // The bar is dropped after the navigation request.
            UniversalBar.DropUniversalBar();
        }

        private void RequestPage(Uri request)
        {
            NavigationService.Navigate(request);
        }

        private void VisitedItemDelete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var menuItem = sender as Microsoft.Phone.Controls.MenuItem;
            VisitedItem record = (VisitedItem)menuItem.DataContext;
            MessageBoxResult confirmationResult =
                MessageBox.Show(Labels.DeleteVisitedMessageBoxMessage,
                Labels.DeleteVisitedMessageBoxTitle,
                MessageBoxButton.OKCancel);

            if (confirmationResult == MessageBoxResult.OK)
            {
                App.GetDBContext().deleteVisitedItem(record);
                RefreshVisited();
            }
        }

        /// <summary>
        /// Occurs when a tap gesture occurs on an item in the Quick Links control.
        /// </summary>
        /// <param name="sender">Information about the source that dispatched the event</param>
        /// <param name="e">Information about the event that occurred</param>
        private void VisitedItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            StartpageTileControl.StartpageTile tappedContent = sender as StartpageTileControl.StartpageTile;
            VisitedItem passedData = (VisitedItem)tappedContent.DataContext;

            if (passedData != null)
            {
                if (passedData.Url.StartsWith("datasavings:"))
                {
                    AnalyticsUtils.LogEvent("Data Savings Tile Tapped", null);
                    NavigationService.Navigate(new Uri("/Views/DataSavingsPage.xaml", UriKind.Relative));
                    return;
                }
                AnalyticsUtils.LogEvent("Explore Tile Tapped", null);
                // EscapeDataString keeps characters such as & and ? inside the urlToLoad value.
                NavigationService.Navigate(new Uri("/Views/WebBrowserPage.xaml" + "?urlToLoad=" + Uri.EscapeDataString(passedData.Url), UriKind.Relative));
            }
        }

        /// <summary>
        /// Occurs when a tap gesture occurs on an item in the Quick Links control.
        /// </summary>
        /// <param name="sender">Information about the source that dispatched the event</param>
        /// <param name="e">Information about the event that occurred</param>
        private void MenuItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // The handler is the EventHandler given to AddToCollection when the menu sets were
            // built. A tap with no selected item does nothing.
            ListBox view = (ListBox)sender;
            UniversalBarMenuItem menuItem = (UniversalBarMenuItem)view.SelectedItem;
            if (menuItem != null)
            {
                menuItem.Handler(this, e);
            }
        }

        private void OfflineItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            Grid tappedContent = sender as Grid;
            OfflineItem passedData = (OfflineItem)tappedContent.DataContext;

            AnalyticsUtils.LogEvent("Offline Page Loaded", null);
            if (passedData != null)
            {
                // Passes the offline folder id, the URL-encoded page URL and the URL-encoded
                // title, so spaces and & in the title or URL cannot break the query.
                NavigationService.Navigate(new Uri("/Views/WebBrowserPage.xaml" +
                "?offlineLocation=" + passedData.OfflineItemId +
                "&offlinePageUrl=" + System.Net.HttpUtility.UrlEncode(passedData.Url) +
                "&offlinePageTitle=" + System.Net.HttpUtility.UrlEncode(passedData.Title), UriKind.Relative));
            }
        }

        private void EnterURLTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Keep a bool that knows the state that notifies if the UrlTextBox got focus through a standard GotFocus or not
            // This bool is used to block the AutoCompleteBox from popping open when the user clicks the UrlTextBox on regular screens.
            // It should still be allowed to open if the user clicks while in a Multitab drive-in state, to show Quick Links.
            enterURLTextBoxFocused = true;
            // The bar's height is frozen before the URL box is widened.
            this.UniversalBar.FreezeHeight();

            ExpandURLTextBox();

            // The placeholder text is cleared on focus. Real text is selected in full so that
            // typing replaces it.
            if (UniversalBar.GetEnterURLTextBox().Text.Equals(Labels.EnterURLTextBoxDefaultText))
            {
                this.UniversalBar.UpdateURLBarText(string.Empty);
            }
            else
            {
                UniversalBar.GetEnterURLTextBox().InnerTextBox.SelectAll();
            }
        }

        private void EnterURLTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // With the flag cleared, any dropdown that tries to open after focus is lost gets
            // cancelled by EnterURLTextBox_DropDownOpening.
            enterURLTextBoxFocused = false;
            this.ContractURLTextBox();
            // An empty box gets the placeholder text back, the same text that
            // EnterURLTextBox_GotFocus checks for.
            if (UniversalBar.GetEnterURLTextBox().Text.Equals(string.Empty))
            {
                this.UniversalBar.UpdateURLBarText(Labels.EnterURLTextBoxDefaultText);
            }
        }

        // Used to block the DropDown completion thingy from popping up when it shouldn't. Like when the user is on the WebBrowserPage and clicks the UrlBar, don't show quick links.
        private void EnterURLTextBox_DropDownOpening(object sender, Microsoft.Phone.Controls.RoutedPropertyChangingEventArgs<bool> e)
        {
            if (enterURLTextBoxFocused == false)
            {
                // Cancel the dropdown
                e.Cancel = true;
            }
        }


        /// <summary>
        /// Hides the window and menu buttons and widens the URL box. Setting the menu source to
        /// null shows no menu while typing, and ContractURLTextBox later restores currentItems.
        /// </summary>
        private void ExpandURLTextBox()
        {
            UniversalBar.GetMultiTabSelectionButton().Visibility = Visibility.Collapsed;
            UniversalBar.GetMenuButtonBorder().Visibility = Visibility.Collapsed;
            UniversalBar.ToURLEntrySize();
            UniversalBar.GetMenuItems().ItemsSource = null;
        }

        private void ContractURLTextBox()
        {
            UniversalBar.GetMultiTabSelectionButton().Visibility = Visibility.Visible;
            UniversalBar.GetMenuButtonBorder().Visibility = Visibility.Visible;
            UniversalBar.ClearIconPadding();
            UniversalBar.GetMenuItems().ItemsSource = currentItems;
        }

        private void EnterURLTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Enter acts. One exact fixed entry opens BackdoorSettingsPage, and any other
            // text goes through LoadPage.
            if (e.Key == Key.Enter)
            {
                if (UniversalBar.GetEnterURLTextBox().Text == "#6307730000")
                {
                    NavigationService.Navigate(new Uri("/Views/BackdoorSettingsPage.xaml", UriKind.Relative));
                }
                else
                {
                    LoadPage(UniversalBar.GetEnterURLTextBox().Text);
                }
            }
        }

        private void LoadPage(string url)
        {
            if (!String.IsNullOrWhiteSpace(url))
            {
                Uri uri = null;
                if (Elvelix.Utilities.UrlUtils.IsURL(url) == false)
                {
                    url = Uri.EscapeDataString(url);
                    url = "http://www.bing.com/search?q=" + url;
                    AnalyticsUtils.LogEvent("URL Bar Search Invoked", null);
                }
                else
                {
                    AnalyticsUtils.LogEvent("URL Bar URL Entered", null);
                }

                if (url.StartsWith("http://") == false && url.StartsWith("https://") == false)
                {
                    url = "http://" + url;
                }

                if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out uri))
                {
                    // The browser page receives the escaped text-box contents, not the rewritten
                    // url built above. The rewritten form is used only for the TryCreate check.
                    NavigationService.Navigate(new Uri("/Views/WebBrowserPage.xaml" + "?urlToLoad=" + Uri.EscapeDataString(UniversalBar.GetEnterURLTextBox().Text) + "&from=enterURL", UriKind.Relative));
                }
                else
                {
                    MessageBox.Show(Labels.InvalidURLMessageBoxMessage, Labels.InvalidURLMessageBoxTitle, MessageBoxButton.OK);
                }
            }
        }

        private void RefreshVisited()
        {
            try
            {
                VisitedItem[] gotVisitedItems;
                // Loads at most Constants.MostVisitedDisplayCount visited items in descending
                // order. If the query throws, the method returns early and leaves
                // visitedRequiresRefresh set, so the next arrival tries again.
                App.GetDBContext().GetAllVisitedItems(out gotVisitedItems, Constants.MostVisitedDisplayCount, "descending");
                VisitedItems = new ObservableCollection<VisitedItem>(gotVisitedItems);
            }
            catch
            {
                return;
            }

            // The data-savings tile has no database row and is rebuilt on every refresh. Its note
            // shows the saved percentage when it is above zero; for example, 37 gives "37%" with
            // the saved-percentage label on the next line. Otherwise it shows the default text.
            if (App.AppSettings.DisplayDataSavingsTile == true)
            {
                VisitedItem dataSavingsTile = new VisitedItem();
                dataSavingsTile.DisplayName = Labels.DataSavingsStartPageTileLabel;
                dataSavingsTile.Note = (App.AppSettings.ds_PecentSaved > 0) ? App.AppSettings.ds_PecentSaved + "%\n" + Labels.DataUsageSavedPercentageText : Labels.DataUsageTileDefaultText;
                dataSavingsTile.TileLocation = "Images/Tiles/dataUseTile.png";
                dataSavingsTile.Url = "datasavings://";
                dataSavingsTile.Domain = "datasavings://";
                dataSavingsTile.AccessCount = 9999999;
                // The tile is inserted at index min(Count, 5). With 3 items it goes last at index
                // 3, and with 8 items it becomes the sixth tile at index 5.
                VisitedItems.Insert((VisitedItems.Count < 5) ? VisitedItems.Count : 5, dataSavingsTile);
            }

            UpdateVisitedListVisibility();
            App.visitedRequiresRefresh = false;
        }

        private void UpdateVisitedListVisibility()
        {
            // The source is bound only when there are items. An empty list hides the control and
            // shows the no-quick-links message.
            if (VisitedItems.Count > 0)
            {
                visitedList.ItemsSource = VisitedItems;
                visitedList.Visibility = Visibility.Visible;
                NoQuickLinksMessage.Visibility = Visibility.Collapsed;
            }
            else
            {
                visitedList.Visibility = Visibility.Collapsed;
                NoQuickLinksMessage.Visibility = Visibility.Visible;
            }
        }

        private void RefreshOffline()
        {
            // Reads every offline row from the main database with the highest OfflineItemId first,
            // so the latest saved page is at the top.
            OfflineItems = new ObservableCollection<OfflineItem>(
                App.GetDBContext().OfflineItems.Cast<OfflineItem>()
                .OrderByDescending(oItem => oItem.OfflineItemId));
            UpdateOfflineListVisibility();
            App.offlineRequiresRefresh = false;
        }

        private void UpdateOfflineListVisibility()
        {
            offlineList.ItemsSource = OfflineItems;
            if (OfflineItems.Count == 0)
            {
                offlineList.Visibility = Visibility.Collapsed;
                NoSavedPagesMessage.Visibility = Visibility.Visible;
            }
            else
            {
                offlineList.ItemsSource = OfflineItems;
                offlineList.Visibility = Visibility.Visible;
                NoSavedPagesMessage.Visibility = Visibility.Collapsed;
            }
        }

        private void RefeshVisitedItems()
        {
            UpdateVisitedItemsListVisbility();
        }

        private void UpdateVisitedItemsListVisbility()
        {
            visitedList.ItemsSource = VisitedItems;
            // The empty message is hidden only when there are at least two items, so a single item
            // still shows it. The list control's own visibility is not changed.
            if (VisitedItems.Count > 1)
            {
                NoQuickLinksMessage.Visibility = Visibility.Collapsed;
            }
            else
            {
                NoQuickLinksMessage.Visibility = Visibility.Visible;
            }   
        }
        private void RefreshRss()
        {
            RssItem[] gotRssItems;
            // Reloads magazine rows ordered by their updated value, descending. If the tip is
            // turned off but still on screen, CloseMagazineTip hides it and updates the list
            // visibility itself. Otherwise the visibility is updated directly.
            App.GetMagazineDBContext().GetAllRssItems(out gotRssItems, "descending", "updated");
            RssItems = new ObservableCollection<RssItem>(gotRssItems);

            if (App.AppSettings.ShowMagazinePivotTip == false && MagazineTips.Visibility == Visibility.Visible)
            {
                CloseMagazineTip(null,null);
            }
            else
            {
                UpdateRssListVisibility();
            }

            App.rssRequiresRefresh = false;
        }

        private void UpdateRssListVisibility()
        {
            magazineList.ItemsSource = RssItems;
            // The empty-magazine message stays hidden whenever the tip is enabled, even with zero
            // items, just as DisplayMagazineTip does.
            if (RssItems.Count > 0 || App.AppSettings.ShowMagazinePivotTip == true)
            {
                NoMagazineMessage.Visibility = Visibility.Collapsed;
            }
            else
            {
                NoMagazineMessage.Visibility = Visibility.Visible;
            }
        }

        private void AddToMagazine_TextBlock_Tap(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Views/AddingToMagazinePage.xaml", UriKind.Relative));
        }

        // -- PROPERTY NOTIFICATIONs --
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void PreloadRss()
        {
            // Runs on the PreloadRss thread. Each fixed starter URL gets its own transport and
            // thread, and starts are spaced 200 ms apart, so n URLs take about n×200 ms to launch
            // while their fetches overlap. Results go to FeedsRetrieved and failures to
            // FeedsNotRetrieved.
            for (int i = 0; i < Constants.rssPreloadedUrls.Length; i++)
            {
                string path = Constants.rssPreloadedUrls[i];
                MagazineNetworkTransport mnt = new MagazineNetworkTransport(path, 1, App.GetConnectionManager());
                mnt.DeviceId = App.AppSettings.AcaDeviceId;
                mnt.NwtServerTcp = new DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspRequestPort);
                mnt.FeedsRetrieved += FeedsRetrieved;
                mnt.FeedNotRetrieved += FeedsNotRetrieved;
                new Thread(mnt.TryRetrievePreloadedFeeds).Start();
                System.Threading.Thread.Sleep(200);
            }
        }

        private void PreloadSecureDeviceId()
        {
            // A new SecureTokenUpdater is built only when the stored device id or key is empty. It
            // uses plain and secure endpoints on the same host and runs its request on a
            // GetSecureToken thread. Both settings are read with .Length, so neither may be null.
            if ((App.AppSettings.AcaDeviceId.Length == 0) ||
                (App.AppSettings.AcaDeviceKey.Length == 0))
            {
                App.AppSettings.secureTokenUpdater = new SecureTokenUpdater(new DnsEndPoint(App.AppSettings.AcaHostName, Convert.ToInt32(App.AppSettings.AcaRequestPort)), new DnsEndPoint(App.AppSettings.AcaHostName, Convert.ToInt32(App.AppSettings.AcaSecureRequestPort)), App.GetConnectionManager());
                Thread SecureTokenThread = new Thread(new ThreadStart(App.AppSettings.secureTokenUpdater.requestSecureToken));
                SecureTokenThread.Name = "GetSecureToken";
                // Subscribes before the thread starts, so a fast reply is not missed. Each handler
                // removes itself after its first value, so each subscription fires only once.
                App.AppSettings.secureTokenUpdater.NewDeviceId += new SecureTokenUpdater.SecureTokenUpdaterEventHandler(UpdateNewDeviceIdEvent);
                App.AppSettings.secureTokenUpdater.NewDeviceKey += new SecureTokenUpdater.SecureTokenUpdaterEventHandler(UpdateNewDeviceKeyEvent);
                App.AppSettings.secureTokenUpdater.NewDeviceUTC += new SecureTokenUpdater.SecureTokenUpdaterEventHandler(UpdateNewDeviceUtcEvent);
                App.AppSettings.secureTokenUpdater.NewDeviceUpdateComplete += new SecureTokenUpdater.SecureTokenUpdaterEventHandler(SecureIdRequestPending); 
                SecureTokenThread.Start();
            }
        }

        private void FeedsRetrieved(object sender, MagazineEventArgs e)
        {
            // Called from transport threads, so this counter is updated off the UI thread. Usage
            // is counted in whole kilobytes, rounded up: a contentLength of 1500 adds
            // ceil(1500/1024) = 2.
            App.AppSettings.ds_TotalMagazineDataUsed += (long)Math.Ceiling((e.Feed.contentLength / 1024.0));

            // if we try to save an empty feed, silently "fail", but still count the data bytes that we downloaded
            if (e.Feed.items == null)
            {
                return;
            }

            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                // All storage and database work happens on the UI thread, and only items[0] is
                // examined. With timestamps enabled, its title gets the current time in front. Its
                // base64 image, if present, is decoded and written as the feed's first tile image;
                // without one, the default RSS tile path is used. If the image write fails, the
                // path is still recorded.
                try
                {
                    if (App.AppSettings.EnableMagazineTimestampDisplay == true)
                    {
                        e.Feed.items[0].title = DateTime.Now.ToString() + " " + e.Feed.items[0].title;
                    }

                    string feedPicturePath = null;
                    if (e.Feed.items[0].image != null)
                    {
                        byte[] imageBytes = Convert.FromBase64String(e.Feed.items[0].image);
                        feedPicturePath = MagazineUtils.GetMagazineFirstTileImageFilePath(e.Feed.rssUrl);
                        try
                        {
                            IsolatedStorageUtils.StoreFile(feedPicturePath, imageBytes);
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        feedPicturePath = "Images/Tiles/rssTile.png";
                    }

                    string magazineContentPath = MagazineUtils.GetMagazineDirectory(e.Feed.rssUrl) + "content";
                    MagazineUtils.StoreMagazineContent(e.Feed, magazineContentPath);

                    // The stored Url packs the feed URL and content path as "rss:" + url +
                    // "content:" + path. MagazineHubTile_Loaded and MagazineMenuItem_Click recover
                    // the path from the text after "content:".
                    App.GetMagazineDBContext().RssItemUpdated(e.Feed.title, "rss:" + e.Feed.url + "content:" + magazineContentPath, feedPicturePath, e.Feed.url, e.Feed.rssUrl, true);

                    // The reload happens inside the same try, so any failure here skips the
                    // refresh without a message.
                    RefreshRss();
                }
                catch (Exception)
                {
                }
            });
        }

        private void FeedsNotRetrieved(object sender, MagazineEventArgs e)
        {
            // Only a ContentLength of -1 is logged, together with the feed title and URL. Other
            // failures are ignored.
            if (e.ContentLength == -1)
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                parameters.Add("Request", e.Feed.title);
                parameters.Add("Respose", e.Feed.url);
                AnalyticsUtils.LogEvent("Magazine received bad url", parameters);
            }
        }

        private void WiFiPrecacheRss()
        {
            string url = "";
            RssItem[] gotRssItems;
            // One precache step, run on its own thread. Rows are read in descending itemId order.
            // At cursor 0 every row qualifies; otherwise only rows whose RssOrder is below the
            // cursor do. The first qualifying row is fetched and its RssOrder becomes the new
            // cursor. For example, with rows read as 9, 6, 2, it fetches 9, then 6, then 2, then
            // finds none and sets -1.
            App.GetMagazineDBContext().GetAllRssItems(out gotRssItems, "descending", "itemId");

            IEnumerable<RssItem> items;

            if (currentRefreshRssOrder == 0)
            {
                items = gotRssItems;
            }
            else
            {
                items = gotRssItems.AsQueryable().Where(item => item.RssOrder < currentRefreshRssOrder);
            }

            if (items.Count() > 0)
            {
                url = items.ElementAt(0).AssociatedUrl;
                currentRefreshRssOrder = items.ElementAt(0).RssOrder;
            }
            else
            {
                // There are no more RSS items to precache so nullify this counter so it doesn't happen unnanecessarily until timer restarts and reenumerates the RSS items 
                currentRefreshRssOrder = -1;
                return;
            }
            

            MagazineNetworkTransport mnt = new MagazineNetworkTransport(url, 10, App.GetConnectionManager());
            mnt.NwtServerTcp = new DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspRequestPort);
            mnt.DeviceId = App.AppSettings.AcaDeviceId;
            // The result goes to FeedsRetrievedForPrecache, which queues the next step.
            mnt.FeedsRetrieved += FeedsRetrievedForPrecache;
            new Thread(mnt.TryRetrievePreloadedFeeds).Start();
        }

        private void WiFiPrecacheTimer_Tick(object sender, EventArgs e)
        {
            // Starts the first precache step and stops the timer. Later steps are chained from
            // FeedsRetrievedForPrecache, not started by further ticks.
            Thread MagazineRefreshThread = new Thread(new ThreadStart(WiFiPrecacheRss));
            MagazineRefreshThread.Name = "WiFiPrecacheRss" + currentRefreshRssOrder;
            MagazineRefreshThread.Start();
            MainPage.magazineRefreshTimer.Stop();
        }

        private void FeedsRetrievedForPrecache(object sender, MagazineEventArgs e)
        {
            // The next step is queued before this feed is saved, and only while precaching is
            // enabled and the cursor is not -1. The +1 in the thread name is only a label. When
            // WiFiPrecacheRss finds nothing left, it sets -1 and the chain stops.
            if (App.AppSettings.EnableRssWifiPrecache && currentRefreshRssOrder != -1)
            {
                // Queue the next thread to go off because we don't want parallel requests to WASP necessarily, that may or may not matter
                // Rather, we don't want all the feeds at the same time because there are so many to do at once, and if each one takes longer to 
                // do than the timer, it'll just keep piling up.
                // So instead, tell the next RSS feed to be precached when this one finishes and repeat that until there's no more
                Thread MagazineRefreshThread = new Thread(new ThreadStart(WiFiPrecacheRss));
                MagazineRefreshThread.Name = "WiFiPrecacheRss" + (currentRefreshRssOrder + 1);
                MagazineRefreshThread.Start();
            }

            // just verify that the feed is still in the DB prior to saving it
            RssItem[] gotRssItems;
            App.GetMagazineDBContext().GetAllRssItems(out gotRssItems, "descending", "itemId");
            IEnumerable<RssItem> magazines = gotRssItems.AsQueryable().Where(item => item.RssUrl == e.Feed.rssUrl);
            if (magazines.Count() == 0) // if the magazine is no longer in the db, don't reload it and save it
            {
                return;
            }

            string savedContentLocation = MagazineUtils.GetMagazineDirectory(e.Feed.rssUrl);
            // The copy saved earlier is loaded from the feed's content file so its top link can be
            // compared with the new download.
            RssFeed savedFeed = MagazineUtils.LoadMagazineContent(savedContentLocation + "content", 10);

            // If the current top story in DB is the same top story in WASP still, do not save it
            if (savedFeed.items.Length > 1 && savedFeed.items[0].link == e.Feed.items[0].link)
            {
                // When the top links match, no content is saved. With timestamps on, the row title
                // gets the current minute and second in front; for example, 7 minutes 5 seconds
                // gives "7:05 Title".
                if (App.AppSettings.EnableMagazineTimestampDisplay == true)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        // This makes it clear that the feed was updated when the feed didn't have new content to precache (so that people know that their phone is at least trying to precache the content)
                        string timestampSeconds = DateTime.Now.Second.ToString();
                        // Pads single-digit seconds to two characters, so 5 becomes "05".
                        timestampSeconds = timestampSeconds.Length == 1 ? "0" + timestampSeconds : timestampSeconds;
                        App.GetMagazineDBContext().SetRssItem(e.Feed.rssUrl, null, DateTime.Now.Minute + ":" + timestampSeconds + " " + e.Feed.title, null, null);

                        RefreshRss();
                    });
                }

                return;
            }
            else
            {
                // Invalidate Rss DB timestamp
                App.rssRequiresRefresh = true;
                // A changed top story marks the magazine stale, queues emptying of the stored
                // folder, and then reuses FeedsRetrieved to save the new copy. Both use
                // BeginInvoke at the same priority, so the emptying is queued ahead of the save.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    IsolatedStorageUtils.EmptyFolder(savedContentLocation);
                });
                this.FeedsRetrieved(sender, e);
            }
        }

        private void PhoneApplicationPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            // Both checks use bit masks, so LandscapeLeft/Right and PortraitUp/Down reach the
            // right method, and only one of them matches a given orientation.
            if ((e.Orientation & Microsoft.Phone.Controls.PageOrientation.Landscape) == Microsoft.Phone.Controls.PageOrientation.Landscape)
            {
                this.arrangeLandscapeOrientation();
            }

            if ((e.Orientation & Microsoft.Phone.Controls.PageOrientation.Portrait) == Microsoft.Phone.Controls.PageOrientation.Portrait)
            {
                this.arrangePortraitOrientation();
            }
        }

        private void arrangeLandscapeOrientation()
        {
            // Landscape only records the orientation and makes no layout change.
            currentOrientation = Microsoft.Phone.Controls.PageOrientation.Landscape;
        }

        private void arrangePortraitOrientation()
        {
            // Portrait also returns the bar to its entry state.
            currentOrientation = Microsoft.Phone.Controls.PageOrientation.Portrait;
            this.UniversalBar.ToEntryBarViewable(false);
        }

        // On Selection changed that does the same thing as KeyUp, so if the user taps a selection on the dropdown it loads the page
        private void EnterURLTextBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            this.Focus(); // This is there so that took the focus off of the UrlTextBox, so that if the user clicks a suggestion when in full size url bar mode, the url doesn't expand after load page
            LoadPage(UniversalBar.GetEnterURLTextBox().Text);
        }

        // Delete an RSS item from the magazine pivot control
        private void MagazineMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            RssItem passedData = item.DataContext as Elvelix.Models.RssItem;

            // validate it was confirmed

            MessageBoxResult confirmationResult =
                    MessageBox.Show(Labels.DeleteRssMessageBoxMessage,
                    Labels.DeleteRssMessageBoxTitle,
                    MessageBoxButton.OKCancel);

            if (confirmationResult == MessageBoxResult.OK)
            {
                // remove the folder and content within from isolated storage
                string pathWithContent = passedData.Url.Substring(passedData.Url.IndexOf("content:") + "content:".Length);
                string path = pathWithContent.Remove(pathWithContent.LastIndexOf("/"));
                IsolatedStorageUtils.DeleteFolder(path, true);

                // remove the magazine reference from the db
                App.rssRequiresRefresh = true;
                // The row is removed from the database and from the bound collection, and then
                // RefreshRss reloads from the database.
                App.GetMagazineDBContext().deleteRssItem(passedData);

                // remove the item from the binding collection to make it go bye bye
                this.RssItems.Remove(passedData);
                RefreshRss();
            }
        }

        private void VisitedItemContextDelete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            VisitedItem record = menuItem.DataContext as VisitedItem;
            MessageBoxResult confirmationResult =
                MessageBox.Show(Labels.DeleteVisitedMessageBoxMessage,
                Labels.DeleteVisitedMessageBoxTitle,
                MessageBoxButton.OKCancel);

            if (confirmationResult == MessageBoxResult.OK)
            {
                // if the data savings tile is selected, we need to set it so we don't display it anymore
                if (record.Url.StartsWith("datasavings:"))
                {
                    App.AppSettings.DisplayDataSavingsTile = false;
                }
                else
                {
                    App.GetDBContext().deleteVisitedItem(record);
                    this.VisitedItems.Remove(record);
                }

                App.visitedRequiresRefresh = true;
                RefreshVisited();
            }
        }

        private void offlineList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void magazineList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void VisitedHubTile_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs as each quick-link tile loads. For the data-savings tile, the first
            // context-menu entry is removed when there is more than one. For real sites, the
            // "Welcome to " prefix is dropped from the name, and the first entry is disabled once
            // the proxy has more than five windows (six open windows disables it).
            StartpageTileControl.StartpageTile loadData = (StartpageTileControl.StartpageTile)sender;
            VisitedItem passedData = (VisitedItem)loadData.DataContext;

            if (passedData.Url.StartsWith("datasavings:"))
            {
                if ((ContextMenuService.GetContextMenu(loadData).Items).Count > 1)
                {
                    (ContextMenuService.GetContextMenu(loadData)).Items.RemoveAt(0);
                }
            }
            else
            {
                passedData.DisplayName = passedData.DisplayName.Replace("Welcome to ", "");
                if ((App.ProxyWindow != null) && (App.ProxyWindow.GetWindowIDs().Count > 5))
                {
                    ((MenuItem)ContextMenuService.GetContextMenu(loadData).Items[0]).IsEnabled = false;
                }

            }

            // The PhoneDarkThemeVisibility resource is Collapsed under the light theme, which is
            // when the tile switches to its light label.
            if ((Visibility)Application.Current.Resources["PhoneDarkThemeVisibility"] == Visibility.Collapsed)
            {
                loadData.SetLightLabel();
            }

            // The tile is made visible only after it has been configured.
            loadData.Visibility = Visibility.Visible;
        }

        private void MagazineHubTile_Loaded(object sender, RoutedEventArgs e)
        {
            // Fills the tile summary from the first stored article: its title when non-empty,
            // otherwise its summary. Any failure, such as missing content or no items, falls into
            // the empty catch before the final Visibility line, so the tile's visibility is left
            // unchanged.
            MagazineTileControl.MagazineTile loadData = (MagazineTileControl.MagazineTile)sender;
            Elvelix.Models.RssItem passedData = (Elvelix.Models.RssItem)loadData.DataContext;

            // extract the content location
            string url = passedData.Url;
            int contentIndex = url.IndexOf("content:");
            string magazineContent = url.Substring(contentIndex + "content:".Length);
            try
            {
                RssFeed magazine = MagazineUtils.LoadMagazineContent(magazineContent, 1);

                if (magazine.items[0].title != null && magazine.items[0].title.Length > 0)
                {
                    loadData.ArticleSummary = magazine.items[0].title;
                }
                else
                {
                    loadData.ArticleSummary = magazine.items[0].summary;
                }

                // The New badge follows the row's NewContent flag.
                loadData.NewBadge = (passedData.NewContent == false ? Visibility.Collapsed : Visibility.Visible);

                loadData.Title = (passedData.Title.Length > 4) ? passedData.Title.Replace("The ", "") : passedData.Title;

                // Feeds with their own picture keep the full title. On the default RSS tile,
                // titles longer than 4 characters lose every "The ", so "The Daily" becomes
                // "Daily".
                if (!passedData.TilePictureFileName.Equals("Images/Tiles/rssTile.png"))
                {
                    loadData.Title = passedData.Title;
                }
                else
                {
                    loadData.Title = (passedData.Title.Length > 4) ? passedData.Title.Replace("The ", "") : passedData.Title;
                }

                loadData.Visibility = Visibility.Visible;
            }
            catch
            {
            }
        }

        private void CloseMagazineTip(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Saves the tip as dismissed, hides the list's scroll bar, collapses the tip panel and
            // moves the list back to a 12-pixel top margin before recomputing the empty message.
            // RefreshRss calls it with null arguments. The first visual child of magazineList must
            // be a ScrollViewer, so the list's template must already be applied.
            App.AppSettings.ShowMagazinePivotTip = false;
            ScrollViewer scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(magazineList, 0);
            scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            MagazineTips.Visibility = Visibility.Collapsed;
            magazineList.Margin = new Thickness(0, 12, 0, 12);
            UpdateRssListVisibility();
        }

        private void DisplayMagazineTip()
        {
            // Shows the tip panel and pushes the list down to a 225-pixel top margin to make room
            // for it. When the tip is turned off, nothing happens.
            if (App.AppSettings.ShowMagazinePivotTip == true)
            {
                MagazineTips.Visibility = Visibility.Visible;
                magazineList.Margin = new Thickness(0, 225, 0, 12);
                NoMagazineMessage.Visibility = Visibility.Collapsed;
            }
        }

        private void MagazineTips_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Views/AddingToMagazinePage.xaml", UriKind.Relative));
        }

        private void VisitedItemOpenInNewWindow_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Opens the tapped quick link in a new browser window through urlToLoadInNewWindow,
            // with the URL escaped.
            AnalyticsUtils.LogEvent("New Tab Created from Quick Links", null);
            var menuItem = sender as Microsoft.Phone.Controls.MenuItem;
            NavigationService.Navigate(new Uri("/Views/WebBrowserPage.xaml?urlToLoadInNewWindow=" + Uri.EscapeDataString((menuItem.DataContext as VisitedItem).Url), UriKind.Relative));
        }

        private void magazineList_Loaded(object sender, RoutedEventArgs e)
        {
            // While the tip is showing, vertical scrolling of the magazine list is disabled.
            // CloseMagazineTip later sets the scroll bar to Hidden.
            if (App.AppSettings.ShowMagazinePivotTip == true)
            {
                ScrollViewer scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(magazineList, 0);
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
        }
    }
}
