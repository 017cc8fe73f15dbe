using System;
using System.Linq;
using System.Data.Linq;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.IO;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Data.Linq;
using Newtonsoft.Json;
using Elvelix.Utilities;

namespace Elvelix.Models
{
    public class ElvelixDataContext : DataContext
    {
        #region Datacontext data

        /// <summary>
        /// String describing the location of the database.
        /// </summary>
        public static string DBConnectionString = "Data Source=isostore:/Elvelix.sdf";

        /// <summary>
        /// Table for history items
        /// </summary>
        public Table<HistoryItem> HistoryItems;

        /// <summary>
        /// Table for rss feeds
        /// </summary>
        public Table<RssItem> RssItems;

        /// <summary>
        /// Table for visited items
        /// </summary>
        public Table<VisitedItem> VisitedItems;

        /// <summary>
        /// Table for offline items
        /// </summary>
        public Table<OfflineItem> OfflineItems;

        /// <summary>
        /// Table for proxy windows
        /// </summary>
        public Table<ProxyWindowState> ProxyWindowStateItems;

        /// <summary>
        /// Table for tile items
        /// </summary>
        public Table<TileItem> TileItems;

        #endregion

        #region Constructor

        public ElvelixDataContext(string connectionString)
            : base(connectionString)
        {
        }

        #endregion

        #region Default data

        /// <summary>
        /// Adds the default start page sites to the visited items table.
        /// </summary>
        public void AddDefaultStartPageData()
        {
            // The views and initial views are equal for every seed, which marks them as untouched
            // defaults. AddItemsFromJson removes such entries until their count rises above the
            // seed value.
            AddVisitedItem("Vendor Portal", "http://m.vendor.example", "m.vendor.example", 4, 4, "Images/StartPage/nokia.png");
            AddVisitedItem("Facebook", "http://m.facebook.com", "m.facebook.com", 4, 4, "Images/StartPage/facebook.png");
            AddVisitedItem("Twitter", "http://mobile.twitter.com", "mobile.twitter.com", 3, 3, "Images/StartPage/twitter.png");
            AddVisitedItem("Youtube", "http://m.youtube.com", "m.youtube.com", 3, 3, "Images/StartPage/youtube.png");
            AddVisitedItem("Wikipedia", "http://www.wikipedia.org", "wikipedia.org", 2, 2, "Images/StartPage/wikipedia.png");
            AddVisitedItem("Windows Live", "http://www.live.com", "live.com", 2, 2, "Images/StartPage/live.png");
            AddVisitedItem("Yahoo", "http://www.yahoo.com", "yahoo.com", 2, 2, "Images/StartPage/yahoo.png");
        }

        #endregion

        #region Database management functions

        /// <summary>
        /// Goes through the local database and decides how to upgrade it for the latest version.
        /// </summary>
        public void MigrateDatabase()
        {
            // create the database schema updater
            DatabaseSchemaUpdater updater = this.CreateDatabaseSchemaUpdater();

            // get the version
            int version = updater.DatabaseSchemaVersion;

            try
            {
                // act on the version
                switch (version)
                {
                    // Each case jumps to its break rather than falling through, so a database at
                    // version 0 is moved straight to 1 in one step.
                    case 0:

                        // columns were added
                        updater.AddColumn<VisitedItem>("Note");
                        updater.AddColumn<ProxyWindowState>("ThumbnailLocation");
                        // The new version is written in the same Execute as the added columns, so
                        // the columns and the version number are committed together.
                        updater.DatabaseSchemaVersion = 1;

                        // execute the changes
                        updater.Execute();

                        break;

                    case 1:
                        //No DB changes
                        break;

                    case 2:
                        //No DB changes
                        break;
                }
            }
            catch (Exception e)
            {
                // check to see if this a database version problem
                if (e.GetType().FullName == "System.Data.SqlServerCe.SqlCeException")
                {
                    // drop and recreate
                    this.DeleteDatabase();
                    this.CreateDatabase();

                    // set the version
                    this.SetDatabaseVersion(Constants.DatabaseVersionNumber);
                }
                else
                {
                    // else throw the inner error for more information
                    throw new Exception(e.Message, e);
                }
            }
        }

        /// <summary>
        /// Sets a specific version of the data context.
        /// </summary>
        /// <param name="version">Version number to set (integer)</param>
        public void SetDatabaseVersion(int version)
        {
            // create the database schema updater
            DatabaseSchemaUpdater updater = this.CreateDatabaseSchemaUpdater();

            // set its version
            updater.DatabaseSchemaVersion = version;

            // execute the update
            updater.Execute();
        }

        /// <summary>
        /// Verifies that the given table is in the database.
        /// 
        /// This function was added becuase there was a bug where though the database migration
        /// had gone smoothly, and every table was in the code, we couldn't query some tables.
        /// </summary>
        /// <typeparam name="TEntity">A type parameter that must extend class</typeparam>
        public void VerifyTable<TEntity>() where TEntity : class
        {
            // create a table of TEntity
            Table<TEntity> table = this.GetTable<TEntity>();

            // Any() is the cheapest query that still touches the table, so a missing table shows
            // up as a SQL CE error here.
            try
            {
                // test the table by making a basic query
                table.Any();
            }
            catch (Exception e)
            {
                // if the exception was just that it wasn't in the DB, but was in code
                if (e.GetType().FullName == "System.Data.SqlServerCe.SqlCeException")
                {
                    // create the database schema updater
                    DatabaseSchemaUpdater updater = this.CreateDatabaseSchemaUpdater();

                    // add the table
                    updater.AddTable<TEntity>();

                    // execute it
                    updater.Execute();

                    // log that it happened for monitoring
                    AnalyticsUtils.LogEvent("Table missing", new Dictionary<string, string> { { "Table", e.Message } });
                }
                else
                {
                    // if it was because the database wasn't in the correct verson, rethrow the error
                    // so that someone can catch it later
                    throw;
                }
            }
        }

        #endregion

        #region Database interaction functions

        /// <summary>
        /// Adds an item to the offline table.
        /// </summary>
        /// <param name="title">The title of the item</param>
        /// <param name="url">The URL of the item</param>
        /// <param name="date">Not used</param>
        /// <returns>the id of the added item. or -1 in failure.</returns>
        public int AddOfflineItem(string title, string url, DateTime date)
        {
            // The lock is held across the queries and SubmitChanges, because one DataContext is
            // shared and is not thread-safe.
            lock (this)
            {
                if (string.IsNullOrWhiteSpace(title))
                {
                    // A blank title falls back to the url; if the url is also blank the item is
                    // rejected and -1 is returned.
                    title = url;
                }

                if ((!string.IsNullOrWhiteSpace(title)) && (!string.IsNullOrWhiteSpace(url)))
                {
                    var query =
                        from f in this.OfflineItems
                        select f;
                    foreach (OfflineItem favorite in query)
                    {
                        if (favorite.Url == url)
                        {
                            // Each offline item keeps its files in a folder named after its id, so
                            // the folder is removed before the row that owns the id.
                            IsolatedStorageUtils.DeleteFolder(favorite.OfflineItemId.ToString(), true);

                            // Existing rows with the same url are replaced, so at most one offline
                            // item exists per url after this call.
                            deleteOfflineItem(favorite);
                           
                        }
                    }
                    var  item = new OfflineItem { Url = url, Title = title };

                    if (item != null)
                    {
                        this.OfflineItems.InsertOnSubmit(item);
                        this.SubmitChanges();
                        // The id is only filled in after SubmitChanges, because the database
                        // generates it on insert.
                        return item.OfflineItemId;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Adds an item to the tile database that shows the saved state of a booted start tile.
        /// </summary>
        /// <param name="url">url of the item</param>
        /// <param name="tileCode">integer id of the item</param>
        /// <returns>true of adding the item succeeds.</returns>
        public bool AddTileItem(string url, int tileCode)
        {
            lock (this)
            {
                if (!string.IsNullOrWhiteSpace(url))
                {
                    var query =
                        from f in this.TileItems
                        select f;

                    foreach (TileItem favorite in query)
                    {
                        if (favorite.FullURL == url)
                        {
                            // Replacing any row with the same url keeps one tile code per url,
                            // which TileItemExists relies on.
                            deleteTileItem(favorite);
                        }
                    }
                    var item = new TileItem { FullURL = url, TileCode = tileCode };

                    if (item != null)
                    {
                        this.TileItems.InsertOnSubmit(item);
                        this.SubmitChanges();
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Adds the visitedItems into the database from a JSON file. 
        /// 
        /// This function handles the special case that made the old startpage defaults 'float' above
        /// items that had been accessed.
        /// </summary>
        /// <param name="location">location in the isolated storage to load the JSON data from.</param>
        /// <returns></returns>
        public bool AddItemsFromJson(string location)
        {
            using (IsolatedStorageFile file = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // open the file 
                StreamReader stream = new StreamReader(new IsolatedStorageFileStream(location, FileMode.Open, file));
                // The whole file is read and closed before the lock is taken, so file access does
                // not hold up other database work.
                string fileData = stream.ReadToEnd();
                stream.Close();

                // deserialize it to json object
                List<JsonStartpageTile> FinalItems = JsonConvert.DeserializeObject<List<JsonStartpageTile>>(fileData);

                lock (this)
                {
                    // remove defaults that were never accessed
                    var query = 
                        from v in this.VisitedItems
                        where v.InitialAccessCount != 0 && v.InitialAccessCount == v.AccessCount
                        select v;

                    foreach (VisitedItem vIt in query)
                    {
                        VisitedItems.DeleteOnSubmit(vIt);
                    }

                    // submit
                    SubmitChanges();

                    // add the data
                    foreach (JsonStartpageTile item in FinalItems)
                    {
                        var queryInner = 
                            from v in this.VisitedItems
                            where v.Url == item.url
                            select v;

                        int InitialAccessCount = 0;
                        if (queryInner.Count() > 0)
                        {
                            // The adjustment carries over only the views earned beyond the old
                            // seed value. Example: an entry seeded with 3 and now at 7 gives 4, so
                            // a JSON item with order 2 is stored with 6 views and an initial count
                            // of 2.
                            InitialAccessCount = queryInner.First().AccessCount - queryInner.First().InitialAccessCount;
                            foreach (VisitedItem vIt in queryInner)
                                VisitedItems.DeleteOnSubmit(vIt);
                            // Submitted here, so AddVisitedItem below does not find the old row
                            // by its domain and skip the insert.
                            SubmitChanges();
                        }

                        // The view count is the JSON order plus any earned views, and the initial
                        // count is the order alone, so a later import can again tell earned views
                        // apart from seeded ones. The Uri constructor throws on a url that is not
                        // absolute, which ends the import part-way.
                        this.AddVisitedItem(item.link_text, item.url, new Uri(item.url).Host, item.order + InitialAccessCount, item.order, "startpage/" + item.image_url);
                    }
                }
            }
            // The return value is always false, whether or not the import changed anything.
            return false;
        } 

        /// <summary>
        /// Gets the given number of visited items.
        /// </summary>
        /// <param name="items">out array to place the values</param>
        /// <param name="count">maximum number of items to return</param>
        /// <param name="order">ascending or descending, determines if it's the top or bottom</param>
        public void GetAllVisitedItems(out VisitedItem[] items, int count, string order = "descending")
        {
            // Any value other than "ascending", including a different case, gives the descending
            // order.
            if (order.Equals("ascending"))
            {
                lock (this)
                {
                    var allItems =
                        (from vItem in this.VisitedItems.Cast<VisitedItem>()
                        orderby vItem.AccessCount
                        select vItem).Take(count);

                    // ToArray runs the query inside the lock, so the results are read before
                    // another thread can use the context.
                    items = allItems.ToArray();
                }
            }
            else
            {
                lock (this)
                {
                    var allItems =
                        (from vItem in this.VisitedItems.Cast<VisitedItem>()
                        orderby vItem.AccessCount descending
                        select vItem).Take(count);

                    items = allItems.ToArray();
                }
            }
        }

        /// <summary>
        /// Adds a visited item to the database, or updates that item's access count if it already
        /// exists.
        /// </summary>
        /// <param name="displayName">Display name of the item</param>
        /// <param name="url">URL of the item</param>
        /// <param name="domain">Domain of the item</param>
        /// <param name="views">Number of views of the item</param>
        /// <param name="initialViews">Initial views of the item </param>
        /// <param name="imageLocation">Thumbnail image location</param>
        /// <returns>true if adding succeeds</returns>
        public bool AddVisitedItem(string displayName, string url, string domain, int views = 1, int initialViews = 0, string imageLocation = "")
        {
            lock (this)
            {
                if ((!string.IsNullOrWhiteSpace(displayName)) && (!string.IsNullOrWhiteSpace(domain)) && (!string.IsNullOrWhiteSpace(url)))
                {
                    var query =
                        from h in this.VisitedItems
                        select h;
                    foreach (VisitedItem visitedItem in query)
                    {
                        // Matching is by domain, not url, so two addresses on the same host share
                        // one entry. An existing entry only gets its count raised by one; the
                        // views, initial views and image arguments are then ignored.
                        if (visitedItem.Domain == domain)
                        {
                            // Neither this change nor the insert below is submitted here; the
                            // caller must call SubmitChanges for it to persist.
                            visitedItem.AccessCount++;
                            return true;
                        }
                    }
                    var item = new VisitedItem { DisplayName = displayName, Url = url, Domain = domain, AccessCount = views, InitialAccessCount = initialViews, TileLocation = imageLocation, ImageDateCreated = DateTime.Now };

                    if (item != null)
                    {
                        VisitedItems.InsertOnSubmit(item);
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Adds a proxy window state item to the database
        /// </summary>
        /// <param name="windowID">ID of the window</param>
        /// <param name="pageTitle">title of the page in the window</param>
        /// <param name="contentLocation">location to download the page to</param>
        /// <param name="thumbnailLocation">location to store the thumbnail of the page</param>
        /// <param name="isActive">if it is active</param>
        /// <returns>true if the operation succeeds</returns>
        public bool AddProxyWindowStateItem(int windowID, string pageTitle, string contentLocation, string thumbnailLocation, bool isActive)
        {
            lock (this)
            {
                // The thumbnail location may be blank; only the title and content location are
                // required. The insert is not submitted here.
                if ((!string.IsNullOrWhiteSpace(pageTitle)) && (!string.IsNullOrWhiteSpace(contentLocation)))
                {
                    var item = new ProxyWindowState { WindowID = windowID, PageTitle = pageTitle, ContentLocation = contentLocation, ThumbnailLocation = thumbnailLocation, IsActive = isActive };
                    this.ProxyWindowStateItems.InsertOnSubmit(item);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets the thumbnail location of the visited item with the given domain.
        /// </summary>
        /// <param name="location">location of the thumbnail</param>
        /// <param name="domain">domain of the visited item</param>
        /// <returns>true if a matching item was updated</returns>
        public bool AddVisitedItemThumbnail(string location, string domain)
        {
            if (!string.IsNullOrWhiteSpace(domain))
            {
                lock (this)
                {
                    var query =
                        from v in this.VisitedItems
                        where v.Domain == domain
                        select v;

                    foreach (VisitedItem visitedItem in query)
                    {
                        if (visitedItem.Domain == domain)
                        {
                            // The thumbnail date is reset so IsTopVisitedSiteNoThumbnail treats
                            // the image as fresh for the next three days. The change is not
                            // submitted here.
                            visitedItem.TileLocation = location;
                            visitedItem.ImageDateCreated = DateTime.Now;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Delete all of the proxy window state items
        /// </summary>
        /// <returns></returns>
        public bool deleteAllProxyWindowStateItems()
        {
            lock (this)
            {
                var query =
                    from h in this.ProxyWindowStateItems
                    select h;
                // The deletes are only queued; unlike deleteAllVisitedItems, the caller must
                // submit them.
                this.ProxyWindowStateItems.DeleteAllOnSubmit(query);
                return true;
            }
        }

        /// <summary>
        /// Deletes all items from the visited items table.
        /// </summary>
        /// <returns></returns>
        public bool deleteAllVisitedItems()
        {
            lock (this)
            {
                var query =
                    from v in this.VisitedItems
                    select v;
                this.VisitedItems.DeleteAllOnSubmit(query);
                this.SubmitChanges();
                return true;
            }
        }

        /// <summary>
        /// Deletes all items from the offline items table.
        /// </summary>
        /// <returns></returns>
        public bool deleteAllOfflineItems()
        {
            lock (this)
            {
                var query =
                    from v in this.OfflineItems
                    select v;
                foreach (OfflineItem itemToDelete in query)
                {
                    IsolatedStorageUtils.DeleteFolder(itemToDelete.OfflineItemId.ToString(), true);

                    deleteOfflineItem(itemToDelete);
                }
                return true;
            }
        }


        /// <summary>
        /// Deletes any tile items that don't have a home screen tile.
        /// </summary>
        /// <returns></returns>
        public bool deleteUnusedTileItems()
        {
            lock (this)
            {
                var query =
                    from v in this.TileItems
                    select v;

                foreach (TileItem item in query)
                {
                    // A tile counts as in use when its navigation uri ends with its tile code as
                    // CreatePinnedSiteTile writes it, so code 1 does not match a uri holding 12.
                    ShellTile matchingTile = ShellTile.ActiveTiles.FirstOrDefault(y => y.NavigationUri.ToString().EndsWith("loadTileCode=" + Convert.ToString(item.TileCode)));
                    if (matchingTile == null)
                    {
                        // deleteTileItem submits each delete on its own, so the rows are removed
                        // one by one.
                        deleteTileItem(item);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes a visited item from the database.
        /// </summary>
        /// <param name="itemToDelete">VisitedItem to delete.</param>
        /// <returns>true if delete succeeds</returns>
        public bool deleteVisitedItem(VisitedItem itemToDelete)
        {
            lock (this)
            {
                if (itemToDelete != null)
                {
                    this.VisitedItems.DeleteOnSubmit(itemToDelete);
                    this.SubmitChanges();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes an offline item from the database.
        /// </summary>
        /// <param name="itemToDelete">OfflineItem object to delete.</param>
        /// <returns>true if delete</returns>
        public bool deleteOfflineItem(OfflineItem itemToDelete)
        {
            lock (this)
            {
                if (itemToDelete != null)
                {
                    this.OfflineItems.DeleteOnSubmit(itemToDelete);
                    this.SubmitChanges();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes a start tile item from the database.
        /// </summary>
        /// <param name="itemToDelete">TileItem to delete</param>
        /// <returns></returns>
        public bool deleteTileItem(TileItem itemToDelete)
        {
            lock (this)
            {
                if (itemToDelete != null)
                {
                    this.TileItems.DeleteOnSubmit(itemToDelete);
                    this.SubmitChanges();
                    return true;
                }
                return false;
            }
        }

        #endregion

        #region Functions that answer specific questions

        /// <summary>
        /// Function to determine if the top youAccessed items during startup do not have thumbnails.
        /// </summary>
        /// <param name="domain">The domain of the URL that was just added.</param>
        /// <param name="numberToCheck">The number of top views we should check.</param>
        /// <returns>true if there is a domain that is missing a thumbnail or the table does not
        ///          contain numberToCheck entries, false if all top numberToCheck entries have
        ///          thumbnails.</returns>
        public bool IsTopVisitedSiteNoThumbnail(string domain, int numberToCheck)
        {
            if (!string.IsNullOrWhiteSpace(domain))
            {
                lock (this)
                {
                    var query =
                        (from h in this.VisitedItems
                        orderby h.AccessCount descending
                        select h).Take(numberToCheck);

                    // Fewer than numberToCheck entries means the start page is not yet full, which
                    // counts as needing a thumbnail.
                    if (query.Count() < numberToCheck)
                    {
                        return true;
                    }

                    foreach (VisitedItem visitedItem in query)
                    {
                        // Only the given domain is checked, and only if it is among the top
                        // entries. A domain outside the top numberToCheck returns false.
                        if (visitedItem.Domain == domain)
                        {
                            if (!string.IsNullOrWhiteSpace(visitedItem.TileLocation))
                            {
                                // A thumbnail expires three days after it was made, or counts as
                                // missing if its file is gone. Example: an image made Monday at
                                // noon is stale from Thursday at noon.
                                if (visitedItem.ImageDateCreated.AddDays(3) <= System.DateTime.Now || !IsolatedStorageUtils.Exists(visitedItem.TileLocation))
                                {
                                    return true;
                                }
                                continue;
                            }
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the URL of the item that the user wants to load.
        /// </summary>
        /// <param name="tileCode">the tilecode of the item the user tapped</param>
        /// <returns>the database entry's fullURL that the user tapped</returns>
        public string GetTileItemURL(int tileCode)
        {
            lock (this)
            {
                var query =
                from h in this.TileItems
                where h.TileCode == tileCode
                select h;

                foreach (TileItem item in query)
                {
                    if (item.TileCode == tileCode)
                    {
                        return item.FullURL;
                    }
                }
                // null means no tile item has this code.
                return null;
            }
        }

        /// <summary>
        /// Evalutes to true if the item with the given url already exists in the table.
        /// </summary>
        /// <param name="url">URL of the item</param>
        /// <returns>tilecode of the url given if found, otherwise -1.</returns>
        public int TileItemExists(string url)
        {
            lock (this)
            {
                var query =
                from h in this.TileItems
                where h.FullURL == url
                select h;

                foreach (TileItem item in query)
                {
                    if (item.FullURL == url)
                    {
                        return item.TileCode;
                    }
                }
                // -1 means the url has no tile item.
                return -1;
            }
        }
        #endregion
    }
}
