/*
 * Fetches a start page package from a server, unpacks it into isolated storage and imports its
 * JSON into the database. Progress is recorded in App.AppSettings.OTAStartpageState.
 * updateStartpage sets up a StartPageManager with endpoints and device id, subscribes both result
 * handlers and starts the request. Whichever handler runs then detaches both handlers. On a
 * non-empty result the zip is written to storage, extracted without its folder structure into
 * "startpage" and deleted. If extraction reports success, startpage/startpage.json is loaded and
 * persisted.
 */
using Nokia.Browsing.Services.Controls.Elvelix.Nwt;
using System.IO.IsolatedStorage;
using Elvelix.Utilities;
using System.Net;
using System.IO;
using System.Windows;

namespace Elvelix.Utilities
{
    public class StartpageUpdater
    {
        /// <summary>
        /// This is a temporary file in the root of isolated storage. It exists only between the
        /// download and the extraction.
        /// </summary>
        private const string STARTPAGE_PACKAGE_NAME = "startpage_package.zip";

        /// <summary>
        /// The field holds the manager so that the handlers can unsubscribe from the same instance
        /// they were attached to.
        /// </summary>
        private StartPageManager startPageManager;
        
        public void updateStartpage()
        {
            // Each call creates a new manager, and the field then points to it.
            startPageManager = new StartPageManager(App.GetConnectionManager());

            // Plain and secure requests go to the same host and differ only in port.
            startPageManager.NwtServerTcp = new DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspRequestPort);
            startPageManager.NwtServerSsl = new DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspSecureRequestPort);
            
            startPageManager.DeviceId = App.AppSettings.AcaDeviceId;

            // Add sucess handler
            startPageManager.Success += new StartPageManager.StartPageManagerEventHandler(StartPageManagerSuccessEvent);

            // Add fail handler
            startPageManager.Failed += new StartPageManager.StartPageManagerEventHandler(StartPageManagerFailedEvent);

            // Get the startpage package
            startPageManager.GetStartPagePackage();
        }

        public void StartPageManagerSuccessEvent(object sender, StartPageManagerEventArgs e)
        {
            // A zero-length package only sets the state to "no data received". Nothing is written
            // and no other settings change.
            if (e.StartPagePackageData.Length > 0)
            {
                // "saved" stays as the final state if extraction fails, because only the success
                // path below changes it again.
                App.AppSettings.OTAStartpageState = "saved";

                using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
                using (var isoStream = new IsolatedStorageFileStream(STARTPAGE_PACKAGE_NAME, FileMode.Create, FileAccess.Write, iso))
                {
                    // The whole package is written, and FileMode.Create replaces any earlier copy.
                    isoStream.Write(e.StartPagePackageData, 0, e.StartPagePackageData.Length);
                }

                // Now the zip is downloaded properly
                bool isEverythingOk = UnzipUtils.ExtractZipFileToIso(STARTPAGE_PACKAGE_NAME, "startpage", false);
                // The archive is deleted whether or not extraction succeeded, and any error while
                // deleting is ignored.
                DeleteFileIfExists(STARTPAGE_PACKAGE_NAME);

                if (isEverythingOk)
                {
                    // Now reload the db
                    App.GetDBContext().AddItemsFromJson("startpage/startpage.json");
                    // The items are added first and then persisted, so the database holds the
                    // imported entries.
                    App.PersistToDB();

                    // This flag tells the app that its visited list must be refreshed.
                    App.visitedRequiresRefresh = true;

                    // Save status
                    App.AppSettings.OTAStartpageUpdateCompleted = true;
                    // The stored size is the package length in bytes.
                    App.AppSettings.OTAStartpageSize = e.StartPagePackageData.Length;
                    App.AppSettings.OTAStartpageState = "success";
                }
            }
            else
            {
                App.AppSettings.OTAStartpageState = "no data received";
            }

            // detach the events from manager
            startPageManager.Success -= new StartPageManager.StartPageManagerEventHandler(StartPageManagerSuccessEvent);
            // Removing a new delegate for the same method unsubscribes the one added earlier,
            // because delegates compare equal by target and method.
            startPageManager.Failed -= new StartPageManager.StartPageManagerEventHandler(StartPageManagerFailedEvent);
        }

        public void StartPageManagerFailedEvent(object sender, StartPageManagerEventArgs e)
        {            
            // A failure only changes the state text. No files or other settings are touched.
            App.AppSettings.OTAStartpageState = "failed";

            // detach the events from manager
            startPageManager.Success -= new StartPageManager.StartPageManagerEventHandler(StartPageManagerSuccessEvent);
            startPageManager.Failed -= new StartPageManager.StartPageManagerEventHandler(StartPageManagerFailedEvent);
        }

        /// <summary>
        /// Tries to delete the file from isostore. Will not throw
        /// </summary>
        private void DeleteFileIfExists(string location)
        {
            // Any exception from opening storage or deleting is swallowed, so cleanup never stops
            // the caller.
            try
            {
                using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (iso.FileExists(location))
                        iso.DeleteFile(location);
                }
            }
            catch { }
        }
        
    }
}
