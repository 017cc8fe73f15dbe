#pragma warning disable 1591
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Resources;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Marketplace;
using System.IO.IsolatedStorage;
using System.IO;
using System.Windows.Media.Imaging;
using ConnectionManager;

using Nokia.Browsing.Services.Controls.Elvelix;
using Coding4Fun.Phone.Controls;
using Nokia.NPS;

using Nokia.InAppAnalytics;
using Microsoft.Phone.Tasks;
using Elvelix.Models;
using Elvelix.Utilities;
using Elvelix.Resources;

using System.Linq;


namespace Elvelix
{
    public partial class App : Application
    {
        public static bool offlineRequiresRefresh = true;
        public static bool visitedRequiresRefresh = true;
        public static bool rssRequiresRefresh = true;

        public static ObservableCollection<Elvelix.Models.OfflineItem> _offlineItems;
        public static ObservableCollection<Elvelix.Models.HistoryItem> _historyItems;
        public static ObservableCollection<Elvelix.Models.VisitedItem> _visitedItems;

        public static Settings AppSettings;

        public static string CurrentScreen = Constants.ANALYTICS_SCREEN_MAIN_PAGE_QUICK_LINKS;

        public static Nokia.InAppAnalytics.Analytics Analytics { get; set; }

        private static ElvelixDataContext _ElvelixDB;

        private static MagazineDataContext _MagazineDB = null;

        private static ConnectionManager.ConnectionManager _connection;
        private static ProxyWindowDV2XHTML _ProxyWindow;

        private static bool isDatabaseAvailable = false;

        public static ElvelixDataContext ElvelixDB
        {
            get
            {
                return _ElvelixDB;
            }
            set
            {
                if (_ElvelixDB != value)
                {
                    _ElvelixDB = value;
                }
            }
        }

        public static MagazineDataContext MagazineDB
        {
            get
            {
                return _MagazineDB;
            }
            set
            {
                if (_MagazineDB != value)
                {
                    _MagazineDB = value;
                }
            }
        }

        public static ConnectionManager.ConnectionManager Connection
        {
            get
            {
                return _connection;
            }
            set
            {
                if (_connection != value)
                {
                    _connection = value;
                }
            }
        }

        public static ProxyWindowDV2XHTML ProxyWindow
        {
            get
            {
                return _ProxyWindow;
            }
            set
            {
                if (_ProxyWindow != value)
                {
                    _ProxyWindow = value;
                }
            }
        }

        /// <summary>
        /// Provides easy access to the root frame
        /// </summary>
        public PhoneApplicationFrame RootFrame { get; private set; }

        private string elvelixAppVersionString = (from a in Assembly.GetExecutingAssembly().GetCustomAttributes(false).OfType<AssemblyFileVersionAttribute>() select a).First().Version;

        /// <summary>
        /// Raw parameters to be logged at startup. These parameters contain the
        /// general device related information.
        /// </summary>
        private Dictionary<string, string> appParams = new Dictionary<string, string>();

        /// <summary>
        /// Session parameters to be written once per session. These parameters may
        /// contain info that is specific to the current screen of the session.
        /// </summary>
        private Dictionary<string, string> sessionParams = new Dictionary<string, string>();

        /// <summary>
        /// Constructor for the Application object.
        /// </summary>
        public App()
        {
            // Global handler for uncaught exceptions.
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            // Show graphics profiling information while debugging.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // Display the current frame rate counters.
                Application.Current.Host.Settings.EnableFrameRateCounter = true;

                // Disable the application idle detection by setting the UserIdleDetectionMode property of the
                // application's PhoneApplicationService object to Disabled.
                // Caution:- Use this under debug mode only. Application that disables user idle detection will continue to run
                // and consume battery power when the user is not using the phone.
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }

            AppSettings = new Settings();

            ToggleMemoryCounter();
        }

        // Code to execute when the application is launching (eg, from Start)
        // This code will not execute when the application is reactivated
        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            if (AppSettings.EnableWatson)
            {
                LittleWatson.CheckForPreviousException();
            }

            // Initializing the analytics from a separate non UI thread, because small performance penalty on intialization
            System.Threading.Thread launchingThread = new System.Threading.Thread(new System.Threading.ThreadStart(InitializeAnalytics)) { Name = "InitAnalytics" };
            launchingThread.Start();

            // Make sure device has enough working set (90 MB), if not, enable AppSetting to switch off potentially heavy background timers
            try
            {
                // The returned object is unboxed straight to long, so the property must come back
                // as a long value.
                long devAppWSLimit = (long)DeviceExtendedProperties.GetValue("ApplicationWorkingSetLimit");
                // 94371840 bytes is 90 MB (90 * 1024 * 1024). Devices whose working-set limit is
                // below this are flagged as low-memory.
                if (devAppWSLimit < 94371840L)
                {
                    AppSettings.IsLowMemDevice = true;
                }
                else
                {
                    AppSettings.IsLowMemDevice = false;
                }
            }

            catch (ArgumentOutOfRangeException)
            {
                AppSettings.IsLowMemDevice = false;
            }

            // Saved tabs are only restored after the first run.
            if (!AppSettings.IsFirstRun)
            {
                try
                {
                    RestoreProxyWindowData();
                }
                catch (Exception ex)
                {
                    // The exception is matched by type name rather than by type. A SQL CE error is
                    // taken to mean the schema is out of date, so the database is migrated and the
                    // restore retried once. A second failure is not caught here.
                    if (ex.GetType().FullName == "System.Data.SqlServerCe.SqlCeException")
                    {
                        GetDBContext().MigrateDatabase();
                        RestoreProxyWindowData();
                    }
                }
            }

            // Tables are verified on every launch, including the first run, which skips the
            // restore above.
            GetDBContext().VerifyTable<VisitedItem>();
            GetDBContext().VerifyTable<OfflineItem>();
            GetDBContext().VerifyTable<TileItem>();

            GetMagazineDBContext().VerifyTable<HistoryItem>();
            GetMagazineDBContext().VerifyTable<RssItem>();

            ToggleMemoryCounter();

            // The blacklist is only loaded once the user has accepted the EULA, since it goes out
            // over the network.
            if (AppSettings.UserHasAcceptedEULA)
            {
                // Initialized domain black list from app settings instance
                AppSettings.magazineDomainBlackList.NwtServerTcp = new DnsEndPoint(AppSettings.WaspHostName, AppSettings.WaspRequestPort);
                AppSettings.magazineDomainBlackList.LoadList(GetConnectionManager());
            }
        }

        /// <summary>
        /// Runs on a background thread. Any failure is swallowed, which leaves Analytics null or
        /// partly set up.
        /// </summary>
        private void InitializeAnalytics()
        {
            try
            {
                // Global handler for analytics
                Analytics = Analytics.Instance(Constants.ANALYTICS_APP_ID, Constants.ANALYTICS_APP_NAME, elvelixAppVersionString, ClientType.Production);

                // Initialize the Analytics instance with the 5 params
                Analytics.Initialize(this.appParams, null, null, null, null);

                // Start the analytics and pass on the parameters
                Analytics.Start(CurrentScreen, this.sessionParams);
                // This is applied after Start, so it is not in effect while Start runs.
                Analytics.MinimumBundleSize = 5;
            }
            catch { };
        }

        // Code to execute when the application is activated (brought to foreground)
        // This code will not execute when the application is first launched
        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // Activation is reported before the instance below is fetched again. This uses the
            // static entry point, so it does not depend on Analytics being set.
            Nokia.InAppAnalytics.Analytics.Activate(Constants.ANALYTICS_SCREEN_APP_ACTIVATED);

            // Fix for analytics crash - reloads instance if it was lost when the app was placed in
            // tombstone state. Required because the activation order is changed for fast app resume feature.
            // Note that most other components should not require a similar change as deactivation no longer
            // deactivates the analytics.
            Analytics = Analytics.Instance(Constants.ANALYTICS_APP_ID, Constants.ANALYTICS_APP_NAME, this.elvelixAppVersionString, ClientType.Production);

            // Ensure that required application state is restored if the page\app instance was recycled
            // use cached values if datasource was stored between App_Deactivated and App_Activated, otherwise read from the DB
            if (!e.IsApplicationInstancePreserved)
            {
                try
                {
                    RestoreProxyWindowData();
                }
                catch (System.Exception ex)
                {

                    // Unlike at launch, only an invalid-column error triggers migration here, and
                    // it is matched by message text. Any other exception is swallowed and leaves
                    // the tabs unrestored.
                    if (ex.Message.StartsWith("The column name is not valid."))
                    {
                        GetDBContext().MigrateDatabase();
                        RestoreProxyWindowData();
                    }
                }
            }

            ToggleMemoryCounter();
        }

        // Code to execute when the application is deactivated (sent to background)
        // This code will not execute when the application is closing
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            Nokia.InAppAnalytics.Analytics.Deactivate(Constants.ANALYTICS_SCREEN_APP_DEACTIVATED);

            // Aggregate and save percentage so other apps can show correct savings
            updateDataSavingsPercent();
            TileUtils.UpdateApplicationTile();

            // This queues the tab rows, and PersistToDB then commits them. Reversing the two would
            // leave the rows uncommitted.
            PersistProxyWindowData();
            PersistToDB();
            PersistToMagazineDB();
        }


        // Code to execute when the application is closing (eg, user hit Back)
        // This code will not execute when the application is deactivated
        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            // Analytics is null if its background initialization has not finished or has failed.
            if (Analytics != null)
            {
                Analytics.Stop(CurrentScreen);
            }

            updateDataSavingsPercent();
            TileUtils.UpdateApplicationTile();

            PersistProxyWindowData();
            PersistToDB();
            PersistToMagazineDB();

            // Dispose comes last, after all submits, because both contexts are used by the persist
            // calls above.
            GetDBContext().Dispose(); // should be called at application exit by submitting all changes to the database and closing the connection
            GetMagazineDBContext().Dispose();
        }

        // Code to execute if a navigation fails
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                // A navigation has failed; break into the debugger
                System.Diagnostics.Debugger.Break();
            }
        }

        // Code to execute on Unhandled Exceptions
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // AppSettings is created in the constructor after InitializeComponent. An exception
            // raised before that point would fault here too.
            if (AppSettings.EnableWatson)
            {
                LittleWatson.ReportException(e.ExceptionObject, "Unhandled Exception Error");
            }

            AnalyticsUtils.LogErrorEvent(Constants.ANALYTICS_EVENT_UNHANDLED_EXCEPTION, null);

            if (System.Diagnostics.Debugger.IsAttached)
            {
                // An unhandled exception has occurred; break into the debugger
                System.Diagnostics.Debugger.Break();
            }
        }


        /// <summary>
        /// Copies the proxy endpoints and device credentials from settings into the shared proxy
        /// window. Ports and numeric settings go through Convert, so non-numeric text throws a
        /// FormatException.
        /// </summary>
        public static void updateProxyWindowsSettings(bool updateActiveWindow = true)
        {
            // There is nothing to update before the first window exists.
            if (App.ProxyWindow == null) return;

            App.ProxyWindow.ProxyServerTCP = new DnsEndPoint(AppSettings.AcaHostName, System.Convert.ToInt32(AppSettings.AcaRequestPort));
            App.ProxyWindow.ProxyServerSSL = new DnsEndPoint(AppSettings.AcaHostName, System.Convert.ToInt32(AppSettings.AcaSecureRequestPort));
            App.ProxyWindow.DeviceId = AppSettings.AcaDeviceId;
            App.ProxyWindow.DeviceKey = AppSettings.AcaDeviceKey;
            App.ProxyWindow.DeviceUTC = System.Convert.ToInt64(AppSettings.AcaDeviceUTC);
            App.ProxyWindow.DeviceOffset = System.Convert.ToInt64(AppSettings.AcaDeviceOffset);
            App.ProxyWindow.ImageQualityLevel = System.Convert.ToByte(AppSettings.AcaImageQuality);
            App.ProxyWindow.ContentDeliveryType = AppSettings.AcaContentDeliveryType;
            App.ProxyWindow.InjectTimingData = AppSettings.InjectTimingData;

            // Pass false when the window is still being built, as InitializeProxyWindow does, so
            // that it is not refreshed before it is used.
            if (updateActiveWindow)
                App.ProxyWindow.UpdatedSettings(-1);
        }


        /// <summary>
        /// Called after every completion of data transmission between device and server
        /// Updates Data Savings Percentage with recent values
        /// </summary>
        public static void updateDataSavingsPercent()
        {
            // Cellular and Wi-Fi counters are summed so the percentage covers both networks
            // together.
            long totalNetDataUsage = AppSettings.ds_TotalCellularDataUsed + AppSettings.ds_TotalWifiDataUsed;
            long totalServerDataSent = AppSettings.ds_ContentServerCellularDataSent + AppSettings.ds_ContentServerWifiDataSent;

            // Savings are the share of server-side content bytes that never crossed the network.
            // For example, 1000 bytes sent by content servers and 250 bytes used on the device
            // give (1000 - 250) / 1000 = 0.75, stored as 75. If the device used more than the
            // servers sent, the result goes negative.
            double savings_percent = (double)(totalServerDataSent - totalNetDataUsage) / totalServerDataSent;
            // The zero check only picks the stored result. The division above still runs, and with
            // no server data it yields NaN or infinity rather than throwing. The cast truncates
            // toward zero, so 0.759 becomes 75.
            AppSettings.ds_PecentSaved = totalServerDataSent > 0 ? (int)(savings_percent * 100) : 0;
        }

        public static void LaunchFeedback()
        {
            string appIdentityProdcution = "YOUR_NPS_APP_ID";
            string sourceIdProduction = "YOUR_NPS_SOURCE_ID";
            Nokia.NPS.NPSConfig.NPSEnvironment environment = Nokia.NPS.NPSConfig.NPSEnvironment.Production;
            string apprVersion = (from a in Assembly.GetExecutingAssembly().GetCustomAttributes(false).OfType<AssemblyFileVersionAttribute>() select a).First().Version;
            string applicationName = "Contoso Elvelix";
            Nokia.NPS.NPSConfig npsConfig = new NPSConfig(appIdentityProdcution)
            {
                SourceId = sourceIdProduction
                ,Environment = environment
                ,Release = apprVersion
                ,ApplicationName = applicationName
            };
            npsConfig.SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
            Nokia.NPS.NPSLauncher.LaunchNPS(npsConfig);
        }

        #region Phone application initialization

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new TransitionFrame();
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += new NavigationFailedEventHandler(RootFrame_NavigationFailed);

            // Ensure we don't initialize again
            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;
            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion

        /// <summary>
        /// Checks for database presence in installtion folder, if not present creates new and updates database version 
        /// Function is used after migration (to cover partially-migrated instances), or on first app start up.
        /// </summary>
        public static ElvelixDataContext GetDBContext()
        {
            // The flag is set only once the database has been checked or created. Calls after that
            // return the cached context without touching storage again.
            if (!isDatabaseAvailable)
            {
                ElvelixDB = new ElvelixDataContext(ElvelixDataContext.DBConnectionString);

                if (!ElvelixDB.DatabaseExists())
                {
                    // A fresh database is stamped with the current schema version, so it is never
                    // mistaken for one that needs migrating.
                    ElvelixDB.CreateDatabase();
                    ElvelixDB.SetDatabaseVersion(Constants.DatabaseVersionNumber);
                }

                isDatabaseAvailable = true;
            }
            return ElvelixDB;
        }

        public static MagazineDataContext GetMagazineDBContext()
        {
            // The magazine context is cached by null check instead of a flag, so setting
            // MagazineDB to null forces it to be rebuilt.
            if (MagazineDB == null)
            {
                MagazineDB = new MagazineDataContext(MagazineDataContext.DBConnectionString);
                if (!MagazineDB.DatabaseExists())
                {
                    MagazineDB.CreateDatabase();
                    MagazineDB.SetDatabaseVersion(Constants.DatabaseVersionNumber);
                }
            }

            return MagazineDB;
        }

        public static void PersistToDB()
        {
            // This locks on ElvelixDB directly, so GetDBContext must already have run. A null
            // context throws here.
            lock (ElvelixDB)
            {
                try
                {
                    ElvelixDB.SubmitChanges();
                }
                catch { };
            }
        }

        public static void PersistToMagazineDB()
        {
            lock (GetMagazineDBContext())
            {
                try
                {
                    GetMagazineDBContext().SubmitChanges();
                }
                catch { };
            }
        }

        public static ConnectionManager.ConnectionManager GetConnectionManager()
        {
            if (Connection == null)
            {
                Connection = new ConnectionManager.ConnectionManager();
            }

            return Connection;
        }

        /// <summary>
        /// This rewrites the stored tab list from scratch. Old rows and preview images are removed
        /// before the current tabs are written.
        /// </summary>
        private static void PersistProxyWindowData()
        {
            GetDBContext().VerifyTable<ProxyWindowState>();
            GetDBContext().deleteAllProxyWindowStateItems();

            if (ProxyWindow != null)
            {
                // The current tab is pushed first, so its live title, location and thumbnail are
                // included in what gets saved.
                ProxyWindow.PushCurrentTab();
                List<int>.Enumerator enumerator = ProxyWindow.GetWindowIDs().GetEnumerator();

                // The folder is emptied so that thumbnails from closed tabs do not pile up.
                IsolatedStorageUtils.CreateFolder("previews");
                IsolatedStorageUtils.EmptyFolder("previews");

                while (enumerator.MoveNext())
                {
                    int i = enumerator.Current;

                    // Tabs with no location or no title, such as blank new tabs, are not saved.
                    if (!String.IsNullOrWhiteSpace(ProxyWindow.GetTabContentLocation(i)) &&
                        !String.IsNullOrWhiteSpace(ProxyWindow.GetTabPageTitle(i)))
                    {
                        // This requires the CurrentProxyWindowId state key to exist.
                        // RestoreProxyWindowData always sets it.
                        bool isActive = i == Convert.ToInt32(PhoneApplicationService.Current.State["CurrentProxyWindowId"]);

                        // Thumbnails are named after the host. TruncateAndMakeUniqueFileName keeps
                        // two tabs on the same site from overwriting each other's image.
                        var uri = new Uri(ProxyWindow.GetTabContentLocation(i));
                        string baseFilename = uri.Host;
                        string fullfilename = IsolatedStorageUtils.TruncateAndMakeUniqueFileName("previews/" + IsolatedStorageUtils.TextToValidFileName(baseFilename) + ".jpg", true);
                        ImageUtils.SaveImage(ProxyWindow.GetThumbnailImage(i), fullfilename, false);

                        GetDBContext().AddProxyWindowStateItem(
                            i,
                            ProxyWindow.GetTabPageTitle(i),
                            ProxyWindow.GetTabContentLocation(i),
                            fullfilename,
                            isActive);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the proxy window and its tabs from the stored rows in ascending WindowID order.
        /// It then clears those rows, so a second call finds nothing to restore.
        /// </summary>
        private static void RestoreProxyWindowData()
        {
            var dbItems = from windowState in GetDBContext().ProxyWindowStateItems.Cast<ProxyWindowState>()
                          orderby windowState.WindowID ascending
                          select windowState;

            // convert db data to visited data
            if (dbItems.Any())
            {
                // The window is created only when at least one saved tab exists.
                InitializeProxyWindow(); // will load first proxy window that was added to db

                foreach (ProxyWindowState windowItem in dbItems)
                {
                    byte[] buffer = ImageUtils.GetPictureByteArray(windowItem.ThumbnailLocation);
                    BitmapImage thumbnail = null;

                    // A missing or unreadable thumbnail leaves thumbnail null, and the tab is
                    // still restored.
                    if (buffer != null)
                    {
                        var stream = new MemoryStream(buffer);
                        stream.Position = 0;
                        thumbnail = new BitmapImage();
                        thumbnail.SetSource(stream);
                        buffer = null; // forcing data to be garbage collected
                        stream.Dispose(); // forcing data to be garbage collected
                    }

                    ProxyWindow.RecoverState(windowItem.WindowID, windowItem.PageTitle, windowItem.ContentLocation, windowItem.IsActive, thumbnail);

                    if (windowItem.IsActive)
                    {
                        ProxyWindow.WindowID = windowItem.WindowID;
                        ProxyWindow.SetNewUserAgentProxy(windowItem.WindowID);

                        PhoneApplicationService.Current.State["CurrentURL"] = windowItem.ContentLocation;
                        PhoneApplicationService.Current.State["CurrentTitle"] = windowItem.PageTitle;
                        PhoneApplicationService.Current.State["CurrentProxyWindowId"] = windowItem.WindowID;
                    }

                    // Because rows come in ascending order, the last one sets the next free id to
                    // the highest WindowID plus one. For example, with ids 0, 2 and 5 the next id
                    // is 6.
                    PhoneApplicationService.Current.State["NextAvailableProxyWindowId"] = windowItem.WindowID + 1;
                }

                // UsingWebClient and the settings refresh are applied only after every tab has
                // been recovered.
                ProxyWindow.UsingWebClient = true; // needed to make sure save page cookies will be applied to the webrequest
                ProxyWindow.UpdatedSettings(-1);
                ProxyWindow.Visibility = Visibility.Visible;

                // prevent duplicate entries in database
                GetDBContext().deleteAllProxyWindowStateItems();

                // cleanup strays
                IsolatedStorageUtils.EmptyFolder("previews");
            }

            // Initialize app
            if (!PhoneApplicationService.Current.State.ContainsKey("CurrentProxyWindowId"))
            {
                PhoneApplicationService.Current.State["CurrentURL"] = string.Empty;
                PhoneApplicationService.Current.State["CurrentTitle"] = Labels.DefaultTabTitle;
                PhoneApplicationService.Current.State["CurrentProxyWindowId"] = -1;
                // Restored tabs with none active (a blank tab is not saved) keep the next free id.
                if (!PhoneApplicationService.Current.State.ContainsKey("NextAvailableProxyWindowId"))
                {
                    PhoneApplicationService.Current.State["NextAvailableProxyWindowId"] = 0;
                }

            }
        }

        /// <summary>
        /// Replaces any existing proxy window. Pass -1 to get the default tab, or the first one
        /// loaded from the database.
        /// </summary>
        public static void InitializeProxyWindow(int tab = -1)
        {
            App.ProxyWindow = new ProxyWindowDV2XHTML(GetConnectionManager(), tab);
            // A secure token request already in flight is carried over, so the new window waits
            // for it.
            App.ProxyWindow.SecureIdRequestPending = (AppSettings.secureTokenUpdater != null) ? AppSettings.secureTokenUpdater.SecureRequestActive() : false;

            App.updateProxyWindowsSettings(false);
        }

        /// <summary>
        /// Called from both launch and activation, but its body is empty.
        /// </summary>
        public static void ToggleMemoryCounter()
        {
        }
    }


    public static class Constants
    {
        /// <summary>
        /// Shared constants. The state key strings below must match the literals used directly in
        /// App, such as CurrentURL and CurrentProxyWindowId.
        /// </summary>
        public const string DebugLogPrefix = "Elvelix : ";
        public const string BackdoorPageEntryKey = "#6307730000";

        // Links from the Elvelix UI into the website
        public const string PrivacyPolicyUrl = "http://www.contoso.example/privacy/privacy-policy/";
        public const string ImprovementProgramInfoUrl = "http://static.contoso.example/privacyportal/us-en/PrivacyDetails.html";
        public const string SupportUrl = "http://support.contoso.example/elvelix";
        public const string SearchUrlBase = "http://www.bing.com/search?q=";

        public const int MostVisitedDisplayCount = 15;
        public const double RefreshThumbnailInterval = 3.0; // in seconds

        // To be changed when a migration of the database is needed. Failure to migrate may result in crashes or lost data.
        public const int DatabaseVersionNumber = 2;

        /// Session state keys and constants
        public const string CurrentPageUrlStateName = "CurrentURL";
        public const string CurrentPageErrorUrlStateName = "CurrentPageErrorURL";
        public const string CurrentPageTitleStateName = "CurrentTitle";

        public const string CurrentProxyWindowWindowIdStateName = "CurrentProxyWindowId";
        public const string NextAvailableProxyWindowIdStateName = "NextAvailableProxyWindowId";

        public const string SmartTextUrlStateName = "SmartText_URL";
        public const string MagazineUrlStateName = "Magazine_URL";

        // Main elvelix pages
        public const string MainPageUrl = "/Views/MainPage.xaml";
        public const string WebBrowserPageUrl = "/Views/WebBrowserPage.xaml";
        public const string AboutPageUrl = "/Views/AboutPage.xaml";

        public const string TermsAndPrivacyPageUrl = "/Views/TermsAndPrivacyPage.xaml";
        public const string ImprovementProgramPageUrl = "/Views/ImprovementProgramPage.xaml";
        public const string BackdoorSettingsPageUrl = "/Views/BackdoorSettingsPage.xaml";
        public const string SmartTextPageUrl = "/Views/SmartTextPage.xaml";
        public const string PlayVideoBrowserPageUrl = "/Views/PlayVideoBrowserPage.xaml";
        public const string DataSavingsPageUrl = "/Views/DataSavingsPage.xaml";
        public const string DataSavingsAdvancedPageUrl = "/Views/DataSavingsAdvancedPage.xaml";
        public const string MagazinePageUrl = "/Views/MagazinePage.xaml";
        public const string AddingToMagazinePageUrl = "/Views/AddingToMagazinePage.xaml";

        public const string SettingsPageUrl = "/Views/SettingsPage.xaml";
        public const string MagazineSettingsPageUrl = "/Views/SettingsMagazinePage.xaml";
        public const string PrivacySettingsUrl = "/Views/SettingsPrivacyPage.xaml";
        public const string ImageSettingsPageUrl = "/Views/SettingsImagePage.xaml";

        /// <summary>
        /// These must match the order of the main page pivot items.
        /// </summary>
        public const int MostVisitedPagePivotIndex = 0;
        public const int MagazinePagePivotIndex = 1;
        public const int OfflinePagePivotIndex = 2;


        // RSS Feed status
        public const int RssUnknown = 0;
        public const int RssAvailable = 1;
        public const int RssNotAvailable = 2;
        public const int RssCanceled = 3;
        public const int RssAdded = 4;

        public const string MainPageTilesGroupName = "startPageTiles";

        /// <summary>
        /// Result codes. Negative values are failures, and Duplicate is kept apart from Failed.
        /// </summary>
        public const int Succeeded = 1;
        public const int Failed = -1;
        public const int Duplicate = -2;

        public const int FullScreenAddressPanelSize = 30;
        public const int MaximizedAddressPanelSize = 70;

        public const int RssFirstToastLoadCount = 1;
        public const int RssIgnoreToastCount = 2;
        public const int RssCheckRssPeriod = 30;

        public const int DefaultToastTimer = 8;

        public const string DefaultPageText = "";

        public const int MagazineFormatVersion = 1;

        //ANALYTICS
        public const string ANALYTICS_APP_ID = "YOUR_ANALYTICS_APP_ID";
        public const string ANALYTICS_APP_NAME = "ContosoElvelix";

        //ANALYTICS - screens
        public const string ANALYTICS_SCREEN_APP_ACTIVATED = "AppActivatedScreen";
        public const string ANALYTICS_SCREEN_APP_DEACTIVATED = "AppDeactivatedScreen";
        public const string ANALYTICS_SCREEN_EULA = "Eula";
        public const string ANALYTICS_SCREEN_MAIN_PAGE_QUICK_LINKS = "MainPageQuickLinks"; //Web: A
        public const string ANALYTICS_SCREEN_MAIN_PAGE_MAGAZINE = "MainPageMagazine";//Web: B
        public const string ANALYTICS_SCREEN_MAIN_PAGE_SAVED_PAGES = "MainPageSavedPages";//Web: C
        public const string ANALYTICS_SCREEN_SETTINGS_PAGE = "SettingsPage"; //Web: D
        public const string ANALYTICS_SCREEN_WEB_BROWSER_PAGE = "WebBrowserPage"; //Web: E

        //ANALYTICS -  Events
        public const string ANALYTICS_EVENT_UNHANDLED_EXCEPTION = "Unhandled Exception";
        public const string ANALYTICS_EVENT_EXPLORE_TILE_TAPPED = "Explore Tile Tapped"; //Web; 29s
        public const string ANALYTICS_EVENT_DATA_SAVINGS_TILE_TAPPED = "Data Savings Tile Tapped";//Web: 30
        public const string ANALYTICS_EVENT_MAGAZINE_TILE_TAPPED = "Magazine Tile Tapped"; //Web: 31
        public const string ANALYTICS_EVENT_MAGAZINE_TILE_ADDED_TOAST = "Magazine Tile Added From Toast";//Web: 32
        public const string ANALYTICS_EVENT_MAGAZINE_TILE_ADDED_MENU_BAR = "Magazine Tile Added From Menu Bar"; //Web: 33
        public const string ANALYTICS_EVENT_SEARCH_INVOKED = "URL Bar Search Invoked"; //Web: 34 
        public const string ANALYTICS_EVENT_URL_ENTERED = "URL Bar URL Entered"; //Web: 35
        public const string ANALYTICS_EVENT_SMART_TEXT_OPENED = "Smart Text Opened"; //Web: 36 - question
        public const string ANALYTICS_EVENT_NEW_TAB_CREATED_FROM_CONTEXT_MENU = "New Tab Created from Context Menu";//Web: 37
        public const string ANALYTICS_EVENT_NEW_TAB_CREATED = "New Tab Created"; //Web: 38
        public const string ANALYTICS_EVENT_SAVED_TO_SKYDRIVE = "Download Saved to SkyDrive"; //Web: 39
        public const string ANALYTICS_EVENT_IMAGE_SAVED_TO_SKYDRIVE = "Image Saved to SkyDrive"; //Web 40
        public const string ANALYTICS_EVENT_OFFLINE_PAGE_SAVED = "Offline Page Saved"; //Web: 41
        public const string ANALYTICS_EVENT_OFFLINE_PAGE_LOADED = "Offline Page Loaded"; //Web: 42
        public const string ANALYTICS_EVENT_PIN_TO_START = "Page Pinned to Start"; //Web: 43
        public const string ANALYTICS_EVENT_PAGE_SHARED = "Page Shared";//Web: 44
        public const string ANALYTICS_EVENT_MAGAZINE_SHARED = "Magazine Shared"; //Web: 45
        public const string ANALYTICS_EVENT_PAGE_TRANSLATED = "Page Translated"; //Web 72
        public const string ANALYTICS_EVENT_PRIVATE_DATA_CLEARED = "Private Data Cleared";//Web: 46
        public const string ANALYTICS_EVENT_HISTORY_CLEARED = "History Cleared"; //Web: 47
        public const string ANALYTICS_EVENT_COOKIES_CLEARED = "Cookies Cleared"; //Web: 48
        public const string ANALYTICS_EVENT_IMAGE_DOWNLOADED = "Image Downloaded to Device"; //Web: 49
        public const string ANALTYICS_EVENT_NEW_TAB_CREATED_FROM_QUICK_LINKS = "New Tab Created from Quick Links";//Web: 67
        /// <summary>
        /// This has the same text as the image quality event, so the two show up as one event in
        /// the analytics data.
        /// </summary>
        public const string ANALTYICS_EVENT_ABOUT_PAGE = "Image quality settings"; // Web: 68
        public const string ANALTYICS_EVENT_IMAGE_QUALITY_SETTINGS = "Image quality settings"; // Web: 69
        public const string ANALTYICS_EVENT_MAGAZING_SETTINGS = "Magazine settings"; // Web: 70
        public const string ANALTYICS_EVENT_PRIVACY_SETTINGS = "Privacy settings"; // Web: 71

        public const string ANALTYICS_EVENT_BAD_MAGAZINE_URL = "Magazine received bad url";
        public const string ANALTYICS_EVENT_MAGAZINE_DUPLICATE = "Magazine added duplicate";

        public const string ANALYTICS_TABLE_MISSING = "Table missing";

        public const string ANALYTICS_POSSIBLE_CPC = "Possible CPC Error";

        public static string[] rssPreloadedUrls = new string[] { "http://conversations.contoso.example/" };
    }
}
