using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Nokia.Browsing.Services.Controls.Elvelix.Internal.ProxyWindow.UserAgent;
using Elvelix.Models;
using Elvelix.Resources;
using System.Windows.Threading;


namespace Elvelix.Views
{
    public partial class WebBrowserPage : PhoneApplicationPage
    {
        private bool fromStartPage = false;
        private bool viewingTabs = false;
        private bool childrenAttached = false;
        private bool isSavePageIconVisible = false;
        private bool isTranslateRequest = false;
        private bool isTranslateOptionUnavailable = false;
        private bool isUserEnteredUrl = false;
        private bool universalBarInitialized = false;

        private string basicAuthName;
        private string basicAuthPassword;
        private string originalRequestedURL;
        private string magazineUrl;
        private string userEnteredUrl;

        /// <summary>
        /// This is the timer for hiding and showing the toast
        /// </summary>
        private DispatcherTimer toastTimer = null;

        /// <summary>
        /// This timer hides and unhides the system tray
        /// </summary>
        private DispatcherTimer fullscreenVisibilityTimer = null;

        /// <summary>
        /// The following UniversalBarMenuItems are the ones that will be filled with different labels in order to show
        /// certain menu items in different scenarios within the App.
        /// pageMenuItems = All MenuItems
        /// baseMenuItems = Only those related to the tile and the saved offline sites
        /// currentItems = Which MenuItems list we are currently using
        /// </summary>
        private UniversalBarMenuItems pageMenuItems;
        private UniversalBarMenuItems baseMenuItems;
        private UniversalBarMenuItems currentItems;
        private ObservableCollection<HistoryItem> _historyItems;

        private bool enterURLTextBoxFocused = false;

        /// <summary>
        /// Timer that ticks while a page is loading
        /// </summary>
        private DispatcherTimer m_loadingTimer;
        private float m_loadingValue;

        private List<string> rssCheckUrlsInProgress = new List<string>();

        private string[] offlinePageArgs = { string.Empty, string.Empty, string.Empty };


        /// <summary>
        /// These are the coordinate offset for the tab open buttons in portrait mode
        /// </summary>
        private int[] tabOffsetsPortraitX = { 23, 251, 23, 251, 23, 251 };
        private int[] tabOffsetsPortraitY = { 93, 93, 282, 282, 471, 471 };


        /// <summary>
        /// These are the coordinate offset for the tab open buttons in landscape mode
        /// </summary>
        private int[] tabOffsetsLandscapeX = { 25, 253, 481, 25, 253, 481 };
        private int[] tabOffsetsLandscapeY = { 92, 92, 92, 281, 281, 281 };


        /// <summary>
        /// Dictionaries that holds the resource strings
        /// </summary>
        public Dictionary<string, string> HTTPERRORSTATUSDICTIONARY = new Dictionary<string, string>()
        {
            {"HttpStatus400", Labels.HttpStatus400},
            {"HttpStatus401", Labels.HttpStatus401},
            {"HttpStatus402", Labels.HttpStatus402},
            {"HttpStatus403", Labels.HttpStatus403},
            {"HttpStatus404", Labels.HttpStatus404},
            {"HttpStatus405", Labels.HttpStatus405},
            {"HttpStatus406", Labels.HttpStatus406},
            {"HttpStatus407", Labels.HttpStatus407},
            {"HttpStatus408", Labels.HttpStatus408},
            {"HttpStatus409", Labels.HttpStatus409},
            {"HttpStatus410", Labels.HttpStatus410},
            {"HttpStatus411", Labels.HttpStatus411},
            {"HttpStatus412", Labels.HttpStatus412},
            {"HttpStatus413", Labels.HttpStatus413},
            {"HttpStatus414", Labels.HttpStatus414},
            {"HttpStatus415", Labels.HttpStatus415},
            {"HttpStatus416", Labels.HttpStatus416},
            {"HttpStatus417", Labels.HttpStatus417},
            {"HttpStatus500", Labels.HttpStatus500},
            {"HttpStatus501", Labels.HttpStatus501},
            {"HttpStatus502", Labels.HttpStatus502},
            {"HttpStatus503", Labels.HttpStatus503},
            {"HttpStatus504", Labels.HttpStatus504},
            {"HttpStatus505", Labels.HttpStatus505},
            {"HttpStatusDescription401", Labels.HttpStatusDescription401},
            {"HttpStatusDescription403", Labels.HttpStatusDescription403},
            {"HttpStatusDescription409", Labels.HttpStatusDescription409},
            {"HttpStatusDescription500", Labels.HttpStatusDescription500},
            {"HttpStatusDefaultDescription", Labels.HttpStatusDefaultDescription}
        };
        private Dictionary<string, string> CONTEXTMENUDICTIONARY = new Dictionary<string, string>()
        {
            {"ContextMenuOpenNewWindow",Labels.ContextMenuOpenNewWindow},
            {"ContextMenuDownloadImage", Labels.ContextMenuDownloadImage},
            {"ContextMenuSaveImageToSkydrive", Labels.ContextMenuSaveImageToSkydrive},
            {"DefaultPageText", ""}
        };

        private string smartTextSelectedText = string.Empty;

        /// <summary>
        /// Constructor.  Initializes the loading timer, the various menu item models and the ApplicationBar.
        /// 
        /// Also, if there's no ProxyWindow in existence already, we set up a default value for its windowID.
        /// 
        /// </summary>
        public WebBrowserPage()
        {
            InitializeComponent();

            // Setup the timer that ticks while a page is loading
            m_loadingTimer = new DispatcherTimer();
            // The loading timer ticks every 500 ms. It is only configured here and is not started
            // in the constructor.
            m_loadingTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            m_loadingTimer.Tick += LoadingTick;

            // Setup the MenuItems that are used in the Universal Bar
            this.pageMenuItems = new UniversalBarMenuItems();
            this.pageMenuItems.AddToCollection(Labels.ElvelixHomeMenuItemLabel, this.ApplicationBar_StartPage_Click, true);
            this.pageMenuItems.AddToCollection(Labels.PinToStartMenuItemLabel, this.ApplicationBar_PinToStart_Click, true);
            this.pageMenuItems.AddToCollection(Labels.MagazineAddMenuItemLabel, this.ApplicationBar_AddMagazine_Click, true);
            this.pageMenuItems.AddToCollection(Labels.SaveOfflineMenuItemLabel, this.ApplicationBar_SavePage_Click, true);
            this.pageMenuItems.AddToCollection(Labels.ShareAppBarLabel, this.ApplicationBar_Share_Click, true);
            this.pageMenuItems.AddToCollection(Labels.TranslatePage, this.ApplicationBar_TranslatePage_Click, true);
            this.pageMenuItems.AddToCollection(Labels.DataUsageAppBarLabel, this.ApplicationBar_DataSavings_Click, true);
            this.pageMenuItems.AddToCollection(Labels.SettingsAppBarLabel, this.ApplicationBar_Settings_Click, true);
            this.pageMenuItems.AddToCollection(Labels.FeedbackLabel, this.ApplicationBar_Feedback_Click, true);

            // This is a subset of pageMenuItems without the magazine, share and translate entries,
            // for cases where those actions don't apply.
            this.baseMenuItems = new UniversalBarMenuItems();
            this.baseMenuItems.AddToCollection(Labels.ElvelixHomeMenuItemLabel, this.ApplicationBar_StartPage_Click, true);
            this.baseMenuItems.AddToCollection(Labels.PinToStartMenuItemLabel, this.ApplicationBar_PinToStart_Click, true);
            this.baseMenuItems.AddToCollection(Labels.SaveOfflineMenuItemLabel, this.ApplicationBar_SavePage_Click, true);
            this.baseMenuItems.AddToCollection(Labels.DataUsageAppBarLabel, this.ApplicationBar_DataSavings_Click, true);
            this.baseMenuItems.AddToCollection(Labels.SettingsAppBarLabel, this.ApplicationBar_Settings_Click, true);
            this.baseMenuItems.AddToCollection(Labels.FeedbackLabel, this.ApplicationBar_Feedback_Click, true);
            
            // If there isn't a proxywindow to be instantiated, make sure that the rest of the app has it set up correctly already.
            if (App.ProxyWindow == null)
            {
                // These defaults are written only when the key is missing, so values kept in the
                // application state across tombstoning survive a rebuild of this page. -1 marks
                // that no window is current yet.
                if (!PhoneApplicationService.Current.State.ContainsKey("NextAvailableProxyWindowId"))
                {
                    PhoneApplicationService.Current.State["NextAvailableProxyWindowId"] = 0;
                }

                if (!PhoneApplicationService.Current.State.ContainsKey("CurrentProxyWindowId"))
                {
                    PhoneApplicationService.Current.State["CurrentProxyWindowId"] = -1;
                }
            }
            else
            {
                // When a ProxyWindow outlives a previous instance of this page, it is moved into
                // this page's ContentPanel and its handlers are re-pointed here.
                if (!childrenAttached)
                {
                    AttachContentPanelChildren();
                }
            }

            // Setting the User agent...
            string version = Assembly.GetExecutingAssembly().GetCustomAttributes(false).OfType<AssemblyFileVersionAttribute>().First().Version;
            UserAgentString.Instance.Make(version);

            // Initialize the Application Bar and add the 'Add New Window Button'
            ApplicationBar = new ApplicationBar();                                                      // Makes an emtpy Application Bar
            // The bar starts hidden with its menu disabled. It holds only the new-window button,
            // and the page menu is supplied through the Universal Bar items instead.
            ApplicationBar.IsVisible = false;
            ApplicationBar.IsMenuEnabled = false;
            ApplicationBar.BackgroundColor = (Color)Resources["PhoneChromeColor"];

            ApplicationBarIconButton addButton = new ApplicationBarIconButton(new Uri("/Images/AppBar/Add.png", UriKind.Relative));
            addButton.Text = Labels.NewWindowAppBarButtonLabel;
            addButton.Click += AddNewWindowButton_Click;
            ApplicationBar.Buttons.Add(addButton);

            // register the event that fires after the layout is updated
            LayoutUpdated += WebBrowserPage_LayoutUpdated;

            // events fires when this screen has been loaded
            Loaded += WebBrowserPage_Loaded;
        }

        /// <summary>
        /// Toggles the fullscreenVisibilityTimer and start or restarts it when de-selected and stops when selected.
        /// </summary>
        private void AppBar_StateChanged(object sender, ApplicationBarStateChangedEventArgs e)
        {
            if (e.IsMenuVisible)
            {
                StopVisibilityTimer();
            }
            else
            {
                // The full-screen hide timer restarts only when the menu closes outside the tab
                // view, so the tray doesn't auto-hide while the user is picking tabs.
                if (!viewingTabs)
                {
                    StartFullScreenVisibilityTimer(5000);
                }
            }
        }

        /// <summary>
        /// Setter/Getter for the HistoryItems that are shown in the AutoCompleteBox
        /// </summary>
        public ObservableCollection<HistoryItem> HistoryItems
        {
            get
            {
                return this._historyItems;
            }
            set
            {
                if (this._historyItems != value)
                {
                    this._historyItems = value;
                }
            }
        }

		/// <summary>
        /// Removes the ProxyWindow from the ContentPanel on this page.
        /// </summary>
        public void DetachContentPanelChildren()
        {
            if (App.ProxyWindow != null)
            {
                // Handlers are unhooked before removal so that a detached page no longer receives
                // the shared window's events.
                this.deselectHandlers(App.ProxyWindow);
                this.ContentPanel.Children.Remove(App.ProxyWindow);
            }

            childrenAttached = false;
        }


        /// <summary>
        /// Makes sure any existing ProxyWindow is hooked back up to the ContentPanel on this page.
        /// </summary>
        public void AttachContentPanelChildren()
        {
            if (App.ProxyWindow == null)
            {
                // Rebuilds the window from the id kept in application state. This assumes
                // CurrentProxyWindowId is present, which the constructor or MakeNewWebBrowserPage
                // ensures.
                App.InitializeProxyWindow(Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]));
            }

            this.resetHandlers(App.ProxyWindow);

            // Silverlight throws if an element that is already a child is added again, so it is
            // added only when it is missing. Handlers are reset on every call, even when the
            // window is already attached.
            if (!this.ContentPanel.Children.Contains(App.ProxyWindow))
            {
                this.ContentPanel.Children.Add(App.ProxyWindow);
            }

            childrenAttached = true;
        }

        /// <summary>
        /// Create a new blank page on top of the current tab with a new thumbnail.
        /// </summary>
        /// <param name="focusUrl">If true focus on url textbox</param>
        public void MakeNewWebBrowserPage(bool focusUrl = false)
        {
            // Cleared to -1 first so that nothing reads the previous tab's id as current while the
            // new tab is being created; it is set to the new window's id once the tab exists.
            PhoneApplicationService.Current.State["CurrentProxyWindowId"] = -1;

            // If we didn't have a next available proxy window id, then run through the list of windowids and figure one out
            if (!PhoneApplicationService.Current.State.ContainsKey("NextAvailableProxyWindowId"))
            {
                int highestWindowId = 0;
                foreach (int windowId in App.ProxyWindow.GetWindowIDs())
                {
                    if (windowId > highestWindowId)
                    {
                        highestWindowId = windowId;
                    }
                }

                // The next id is one past the highest existing window id, so a new tab never
                // reuses an id still held by another tab. For example, with ids 0, 2 and 5 the
                // next id is 6; with no windows it is 1. This branch reads App.ProxyWindow before
                // the null check below, so it relies on the key being present whenever no
                // ProxyWindow exists, which the constructor ensures.
                PhoneApplicationService.Current.State["NextAvailableProxyWindowId"] = highestWindowId + 1;
            }

            // If we already have a ProxyWindow instantiated, we just add a new tab
            if (App.ProxyWindow != null)
            {
                // The new tab becomes the active tab, so the GetActiveTabState calls below set the
                // blank title and empty location on the new tab and not on the one the user came
                // from.
                App.ProxyWindow.AddNewTab(Convert.ToInt32(PhoneApplicationService.Current.State["NextAvailableProxyWindowId"]));
                App.ProxyWindow.GetActiveTabState().PageTitle = Labels.DefaultTabTitle;
                App.ProxyWindow.GetActiveTabState().ContentLocation = string.Empty;
                App.ProxyWindow.LoadFromTile = false;
                App.ProxyWindow.RestoreWindow();
            }

            // If we didn't have a ProxyWindow instantiated already...first time programs are started by the user, it is not. So we initialise one.
            else
            {
                // On first use there is no ProxyWindow yet, so one is built and added to
                // ContentPanel here instead of going through AttachContentPanelChildren.
                // PushCurrentTab is called in place of AddNewTab because the window starts with a
                // tab of its own.
                App.ProxyWindow = InitProxyWindowDV2XHTML(Convert.ToInt32(PhoneApplicationService.Current.State["NextAvailableProxyWindowId"]));
                App.ProxyWindow.GetActiveTabState().PageTitle = Labels.DefaultTabTitle;
                App.ProxyWindow.GetActiveTabState().ContentLocation = string.Empty;
                App.ProxyWindow.LoadFromTile = false;
                App.ProxyWindow.PushCurrentTab();
                this.ContentPanel.Children.Add(App.ProxyWindow);
            }

            App.ProxyWindow.Visibility = Visibility.Visible;
            // The counter is advanced only after the id has been handed to AddNewTab or
            // InitProxyWindowDV2XHTML, so each new tab takes the current value and the next call
            // gets the one after it.
            PhoneApplicationService.Current.State["NextAvailableProxyWindowId"] = Convert.ToInt32(PhoneApplicationService.Current.State["NextAvailableProxyWindowId"]) + 1;
            // Stores the id the window actually reports rather than the counter value, so
            // CurrentProxyWindowId matches what AttachContentPanelChildren later passes to
            // App.InitializeProxyWindow.
            PhoneApplicationService.Current.State["CurrentProxyWindowId"] = App.ProxyWindow.WindowID;

            this.CollapseMultiTabWindow(focusUrl);
        }

        
        /// <summary>
        /// Close multi-tab view and show address panel.
        /// </summary>
        /// <param name="focusUrl">If true focus on url textbox</param>
        public void CollapseMultiTabWindow(bool focusUrl = false)
        {
            // We are no longer viewing the tabs; thumbnails are hidden.
            this.viewingTabs = false;
            // Collapses every thumbnail and close control for all six tabs, in both orientations,
            // before showing the proxy window again. A tab that was left out would stay drawn over
            // the page.
            this.UniversalBar.ToEntryBarViewable(false);

            // and making the close, new window and tab title disappear
            CloseFirstTabButton.Visibility = Visibility.Collapsed;
            this.CloseFirstTabBorder.Visibility = Visibility.Collapsed;
            LandscapeCloseFirstTabButton.Visibility = Visibility.Collapsed;
            this.LandscapeCloseFirstTabBorder.Visibility = Visibility.Collapsed;
            FirstWindowThumbnail.Visibility = Visibility.Collapsed;

            CloseSecondTabButton.Visibility = Visibility.Collapsed;
            this.CloseSecondTabBorder.Visibility = Visibility.Collapsed;
            LandscapeCloseSecondTabButton.Visibility = Visibility.Collapsed;
            this.LandscapeCloseSecondTabBorder.Visibility = Visibility.Collapsed;
            SecondWindowThumbnail.Visibility = Visibility.Collapsed;

            CloseThirdTabButton.Visibility = Visibility.Collapsed;
            this.CloseThirdTabBorder.Visibility = Visibility.Collapsed;
            LandscapeCloseThirdTabButton.Visibility = Visibility.Collapsed;
            this.LandscapeCloseThirdTabBorder.Visibility = Visibility.Collapsed;
            ThirdWindowThumbnail.Visibility = Visibility.Collapsed;

            CloseFourthTabButton.Visibility = Visibility.Collapsed;
            this.CloseFourthTabBorder.Visibility = Visibility.Collapsed;
            LandscapeCloseFourthTabButton.Visibility = Visibility.Collapsed;
            this.LandscapeCloseFourthTabBorder.Visibility = Visibility.Collapsed;
            FourthWindowThumbnail.Visibility = Visibility.Collapsed;

            CloseFifthTabButton.Visibility = Visibility.Collapsed;
            this.CloseFifthTabBorder.Visibility = Visibility.Collapsed;
            LandscapeCloseFifthTabButton.Visibility = Visibility.Collapsed;
            this.LandscapeCloseFifthTabBorder.Visibility = Visibility.Collapsed;
            FifthWindowThumbnail.Visibility = Visibility.Collapsed;

            CloseSixthTabButton.Visibility = Visibility.Collapsed;
            this.CloseSixthTabBorder.Visibility = Visibility.Collapsed;
            LandscapeCloseSixthTabButton.Visibility = Visibility.Collapsed;
            this.LandscapeCloseSixthTabBorder.Visibility = Visibility.Collapsed;
            SixthWindowThumbnail.Visibility = Visibility.Collapsed;

            MultiTabTitle.Visibility = Visibility.Collapsed;
            App.ProxyWindow.Visibility = Visibility.Visible;
            AddNewWindowIndicator.Visibility = Visibility.Collapsed;

            // The address panel is shown last, after the tab view has been torn down, so focusing
            // the URL box (when focusUrl is true) happens with the browser view already visible.
            ShowAddressPanel(focusUrl);
        }
    }
}
