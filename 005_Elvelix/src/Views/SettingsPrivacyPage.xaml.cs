/*
 * Clears browsing data at three levels, each started by a button tap, logged to analytics and
 * confirmed with an OK/Cancel message box. Clearing history deletes visited, magazine history and
 * offline items, RSS items and the magazine and quick link folders, persists both databases and
 * empties every proxy window's back stack. Clearing private data does all of that and also resets
 * the start page and reloads the preset RSS feeds on background threads. It then zeroes the device
 * credentials and usage counters and requests a new secure token while the proxy window holds its
 * requests. Clearing cookies only blanks the device credentials. The four public handlers receive
 * the token updater's results.
 */
using System;
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Elvelix.Resources;
using Elvelix.Utilities;
using Nokia.Browsing.Services.Controls.Elvelix;
using System.Threading;
using System.Collections.Generic;

namespace Elvelix.Views
{
    public partial class SettingsPrivacyPage : PhoneApplicationPage
    {
        public SettingsPrivacyPage()
        {
            InitializeComponent();
        }

       protected override void OnNavigatedTo(NavigationEventArgs e)
       {
           base.OnNavigatedTo(e);
            AnalyticsUtils.UpdateCurrentScreen("Privacy settings");
       }

        #region Misc

        /// <summary>
        /// Clear back stack from all windows.
        /// </summary>
        private void ClearAllProxyWindowBackHistory()
        {
            // With no proxy window there is no window history to clear.
            if (App.ProxyWindow == null) return;
            // Remembers the active window so it can be restored after the loop has switched
            // through every stack; with ids 1, 2 and 3 and window 2 active, each stack is cleared
            // in turn and then 2 is made current again.
            int windowId = App.ProxyWindow.WindowID;
            List<int> windowIds = App.ProxyWindow.GetWindowIDs();
            int windowCount = windowIds.Count;
            foreach (int id in windowIds)
            {
                App.ProxyWindow.SwitchCurrentStack(id);
                App.ProxyWindow.ClearWindowHistory();
            }
            // switch to original window
            if (windowCount > 0)
                App.ProxyWindow.SwitchCurrentStack(windowId);
        }

       private void PreloadRss()
       {
           // Starts one transport and one thread per preset URL without waiting for them. Results
           // come back through FeedsRetrieved and FeedsNotRetrieved, so this method returns before
           // any feed is stored.
           for (int i = 0; i < Constants.rssPreloadedUrls.Length; i++)
           {
               string url = Constants.rssPreloadedUrls[i];
               MagazineNetworkTransport feeds = new MagazineNetworkTransport(url, 1, App.GetConnectionManager());
               feeds.DeviceId = App.AppSettings.AcaDeviceId;
               feeds.NwtServerTcp = new DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspRequestPort);
               feeds.FeedsRetrieved += new MagazineNetworkTransport.MagazineEventHandler(this.FeedsRetrieved);
               feeds.FeedNotRetrieved += new MagazineNetworkTransport.MagazineEventHandler(this.FeedsNotRetrieved);
               Thread feedsThread = new Thread(feeds.TryRetrievePreloadedFeeds);
               feedsThread.Start();
           }
       }

       private void FeedsRetrieved(object sender, MagazineEventArgs e)
       {
           // Data use is counted in kilobytes rounded up before any other check, so 1500 bytes
           // adds 2, and a feed without items is still counted.
           App.AppSettings.ds_TotalMagazineDataUsed += (long)Math.Ceiling(e.Feed.contentLength / 1024d);

           if (e.Feed.items == null) return;
           // If we don't have this one in the database, then we'll add it, including image and snippet updates.
           if (App.GetMagazineDBContext().GetMagazineRssIsDuplicate(e.Feed.url, e.Feed.rssUrl) == false)
           {
               // Add the RSS feed and prepare the images
               try
               {
                   // If the items array is empty, reading items[0] throws and the outer catch
                   // skips the feed.
                   string itemImagePath = null;

                   // The first item's image, when present, becomes the tile image; a failed file
                   // write is ignored and its path is still recorded.
                   if (e.Feed.items[0].image != null)
                   {
                       byte[] bytes = Convert.FromBase64String(e.Feed.items[0].image);
                       itemImagePath = MagazineUtils.GetMagazineFirstTileImageFilePath(e.Feed.rssUrl);
                       try
                       {
                           IsolatedStorageUtils.StoreFile(itemImagePath, bytes);
                       }
                       catch { }
                   }
                   else  // just use the standard RSS image
                   {
                       itemImagePath = "Images/Tiles/rssTile.png";
                   }

                   // store the content file
                   string magFolder = MagazineUtils.GetMagazineDirectory(e.Feed.rssUrl) + "content";
                   // The feed content is written under the feed's magazine directory before the
                   // database row that points at it is added.
                   MagazineUtils.StoreMagazineContent(e.Feed, magFolder);

                   // add the DB item
                   string contentPath = "rss:" + e.Feed.url + "content:" + magFolder;
                   // The path joins the feed url and the folder with rss: and content: markers, so
                   // url U and folder F give rss:Ucontent:F.
                   App.GetMagazineDBContext().AddRssItem(e.Feed.title, contentPath, itemImagePath, e.Feed.url, e.Feed.rssUrl);
               }
               catch (Exception) { } // if anything goes wrong, skip it
           }
       }

       private void FeedsNotRetrieved(object sender, MagazineEventArgs e)
       {
           // Only a ContentLength of -1 is logged, as a bad url; any other failure leaves no
           // trace.
           if (e.ContentLength == -1)
               AnalyticsUtils.LogEvent("Magazine received bad url", new Dictionary<string, string> { { "Request", e.Feed.title }, { "Respose", e.Feed.url } });
       }

       private void ClearAllPrivateData_Button_Tap(object sender, System.Windows.Input.GestureEventArgs e)
       {
           // The event is logged before the confirmation, so a cancelled clear is logged too.
           AnalyticsUtils.LogEvent("Private Data Cleared", null);
           if (MessageBox.Show(Labels.ClearAllPrivateDataMessageBoxMessage, Labels.ClearAllPrivateDataMessageBoxTitle, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
           {
               // These deletes match ClearAllHistoryData_Button_Tap, plus tile cleanup and a start
               // page reset that adds the default rows back before the startpage files are
               // removed.
               App.GetDBContext().deleteAllVisitedItems();
               App.GetMagazineDBContext().deleteAllHistoryItems();
               App.GetDBContext().deleteAllOfflineItems();
               App.GetDBContext().deleteUnusedTileItems();
               IsolatedStorageUtils.EmptyFolder("quicklinks");
               MagazineUtils.deleteAllRssItems();
               IsolatedStorageUtils.EmptyFolder("magazine");
               App.GetDBContext().AddDefaultStartPageData();
               String[] files = IsolatedStorageUtils.GetAllFileNamesFromFolder("startpage");
               foreach (String file in files)
                   IsolatedStorageUtils.DeleteFile(IsolatedStorageUtils.AppendPath("startpage", file));
               // The feeds load on their own threads while this method goes on to persist, reset
               // settings and request the token.
               PreloadRss();
               App.PersistToDB();
                App.PersistToMagazineDB();
                ClearAllProxyWindowBackHistory();

               // delete all encoding keys and set all to empty strings.
               App.AppSettings.AcaDeviceId = string.Empty;
               App.AppSettings.AcaDeviceKey = string.Empty;
               App.AppSettings.AcaDeviceUTC = 0;
               App.AppSettings.ds_TotalCellularDataUsed = 0;
               App.AppSettings.ds_TotalWifiDataUsed = 0;
               App.AppSettings.ds_TotalSmartTextDataUsed = 0;
               App.AppSettings.ds_TotalSkydriveDataUsed = 0;
               App.AppSettings.ds_TotalTranslateDataUsed = 0;
               App.AppSettings.ds_ContentServerCellularDataSent = 0;
               App.AppSettings.ds_ContentServerWifiDataSent = 0;
               App.AppSettings.ds_TotalImageDownloadDataUsed = 0;
               App.AppSettings.ds_PecentSaved = 0;
               App.AppSettings.OTAStartpageUpdateCompleted = false;
               App.AppSettings.startpageUpdate = null;
               App.AppSettings.checkForOTAStartpageUpdates = true;
               App.AppSettings.StartPageUpdateTimerIsOn = false;
                // force the app list and magazines update
               App.visitedRequiresRefresh = true;
               App.rssRequiresRefresh = true;
                App.offlineRequiresRefresh = true;
                // update to the DB will be reflected to the app when it is re-activated

               // update the key
               App.AppSettings.secureTokenUpdater = new SecureTokenUpdater(new DnsEndPoint(App.AppSettings.AcaHostName, Convert.ToInt32(App.AppSettings.AcaRequestPort)), 
                   new DnsEndPoint(App.AppSettings.AcaHostName, Convert.ToInt32(App.AppSettings.AcaSecureRequestPort)), App.GetConnectionManager());
               // The token request starts only after its handlers are attached below, so a very
               // fast reply is not missed.
               Thread t = new Thread(App.AppSettings.secureTokenUpdater.requestSecureToken);
               t.Name = "GetSecureToken";

               //stop all application requests until we have got new keys.
               if (App.ProxyWindow != null)
               {
                  // Set before the token thread starts, so the proxy window holds its requests
                  // from the moment the old credentials are blank until SecureIdRequestPending
                  // clears the flag.
                  App.ProxyWindow.SecureIdRequestPending = true;
               }

               // Each handler writes the value it receives into the settings; the UTC handler also
               // pushes the new keys to the proxy windows.
               App.AppSettings.secureTokenUpdater.NewDeviceId += new SecureTokenUpdater.SecureTokenUpdaterEventHandler(this.UpdateNewDeviceIdEvent);
               App.AppSettings.secureTokenUpdater.NewDeviceKey += new SecureTokenUpdater.SecureTokenUpdaterEventHandler(this.UpdateNewDeviceKeyEvent);
               App.AppSettings.secureTokenUpdater.NewDeviceUTC += new SecureTokenUpdater.SecureTokenUpdaterEventHandler(this.UpdateNewDeviceUtcEvent);
               App.AppSettings.secureTokenUpdater.NewDeviceUpdateComplete += new SecureTokenUpdater.SecureTokenUpdaterEventHandler(this.SecureIdRequestPending);
               t.Start();
           }
       }

       private void ClearAllHistoryData_Button_Tap(object sender, System.Windows.Input.GestureEventArgs e)
       {
           AnalyticsUtils.LogEvent("History Cleared", null);
           if (MessageBox.Show(Labels.ClearAllHistoryDataMessageBoxMessage, Labels.ClearAllHistoryDataMessageBoxTitle, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
           {
               App.GetDBContext().deleteAllVisitedItems();
               App.GetMagazineDBContext().deleteAllHistoryItems();
               App.GetDBContext().deleteAllOfflineItems();
               MagazineUtils.deleteAllRssItems();
               IsolatedStorageUtils.EmptyFolder("magazine");
               IsolatedStorageUtils.EmptyFolder("quicklinks");
               App.PersistToDB();
                App.PersistToMagazineDB();
                App.visitedRequiresRefresh = true;
                App.offlineRequiresRefresh = true;
                ClearAllProxyWindowBackHistory();
           }
       }

       private void ClearAllCookiesData_Button_Tap(object sender, System.Windows.Input.GestureEventArgs e)
       {
           AnalyticsUtils.LogEvent("Cookies Cleared", null);
           if (MessageBox.Show(Labels.DeleteAllCookiesMessageBoxMessage, Labels.DeleteAllCookiesMessageBoxTitle, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
           {
               // delete all encoding keys and set all to empty strings.
               App.AppSettings.AcaDeviceId = string.Empty;
               App.AppSettings.AcaDeviceKey = string.Empty;
               App.AppSettings.AcaDeviceUTC = 0;

               // The proxy window keeps its own credential values and an offset, so they are
               // blanked there as well; this button does not request a new token.
               if (App.ProxyWindow != null)
               {
                   App.ProxyWindow.DeviceId = string.Empty;
                   App.ProxyWindow.DeviceKey = string.Empty;
                   App.ProxyWindow.DeviceUTC = 0;
                   App.ProxyWindow.DeviceOffset = 0;
               }
           }
       }

       public void UpdateNewDeviceIdEvent(object sender, string aData)
       {
           App.AppSettings.AcaDeviceId = aData;
       }

       public void UpdateNewDeviceKeyEvent(object sender, string aData)
       {
           App.AppSettings.AcaDeviceKey = aData;
       }

       public void UpdateNewDeviceUtcEvent(object sender, string aData)
       {
           // Convert.ToInt64 turns a null string into 0 and throws on a string that is not a
           // number.
           App.AppSettings.AcaDeviceUTC = Convert.ToInt64(aData);
           // update proxy window to take new keys (to database, that is, window will notice this)
           App.updateProxyWindowsSettings(true);
       }


       public void SecureIdRequestPending(object sender, String aData)
       {
          // continue requests to NRC
          if (App.ProxyWindow != null)
          {
             App.ProxyWindow.SecureIdRequestPending = false;
          }
          
          // Only this completion handler detaches itself; the three value handlers stay attached
          // to the updater.
          App.AppSettings.secureTokenUpdater.NewDeviceUpdateComplete -= SecureIdRequestPending;
       }

        #endregion

        /// <summary>
        /// Re-size content
        /// </summary>
        private void PhoneSettingsPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
           // full width by default
           double full_width = 456;
           // Either landscape orientation widens all three buttons from 456 to 704.
           if ((e.Orientation & PageOrientation.Landscape) == PageOrientation.Landscape)
           {
              full_width = 704;
           }

           SettingsClearHistoryButton.Width = full_width;
           SettingsClearCookiesButton.Width = full_width;
           SettingsClearPrivateDataButton.Width = full_width;
        }
   }
}
