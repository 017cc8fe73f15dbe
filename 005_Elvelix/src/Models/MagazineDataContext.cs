using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO.IsolatedStorage;
using System.Linq;
using Microsoft.Phone.Data.Linq;
using Microsoft.Phone.Data.Linq.Mapping;

namespace Elvelix.Models
{
    /// <summary>
    /// DataContext class for MagazineDBContext
    /// </summary>
    public class MagazineDataContext : DataContext
    {
        // Pass the connection string to the base class.
        public MagazineDataContext(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// Migrates the MagazineDatabase
        /// </summary>
        public void MigrateDatabase()
        {
            // The schema version is read once here; the switch below only migrates a version 2
            // database, and every other version, including a brand-new file, falls through
            // unchanged.
            var dbSchemaUpdater = this.CreateDatabaseSchemaUpdater();
            int databaseVersion = dbSchemaUpdater.DatabaseSchemaVersion;

            //Check for migration error
            try
            {
                switch (databaseVersion)
                {
                    // Version 2 data lives in the main app database; each RssItem and its
                    // HistoryItem are copied into this magazine database, and the originals are
                    // deleted afterwards.
                    case 2:
                        //This database needs to add wildcard urls to existing items

                        var storeRssItems = App.GetDBContext().RssItems.Cast<RssItem>().OrderBy(rssItem => rssItem.RssOrder).ToArray();
                        // Both sources are materialized to arrays first, so the per-item history
                        // lookup below works in memory rather than querying the app database once
                        // per RssItem.
                        var storeHistoryItems = App.GetDBContext().HistoryItems.Cast<HistoryItem>().Select(historyItem => historyItem).ToArray();

                        foreach (RssItem rssItem in storeRssItems)
                        {
                            // Migrate files from the "magazine*.jpg" format to a tagged name
                            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
                            {
                                // Only tile images still named with the "magazine" prefix are
                                // moved; items whose file was already renamed keep their current
                                // name.
                                if (rssItem.TilePictureFileName.StartsWith("magazine"))
                                {
                                    // Migrate tile pictures
                                    var newTiles = Utilities.MagazineUtils.GetMagazineFirstTileImageFilePath(rssItem.RssUrl);
                                    // A failed move is swallowed so one missing or locked image
                                    // does not stop the migration; the item then keeps its old
                                    // file name, because the name is only changed after MoveFile
                                    // succeeds.
                                    try
                                    {
                                        // MoveFile throws if the target already exists, so running
                                        // this migration a second time leaves such items on their
                                        // old file.
                                        storage.MoveFile(rssItem.TilePictureFileName, newTiles);
                                        rssItem.TilePictureFileName = newTiles;
                                    }
                                    catch
                                    {
                                    }
                                }

                                // migrate content
                                var oldContent = rssItem.Url.Substring(rssItem.Url.IndexOf("content:") + 8);
                                // The text after "content:" in Url is taken as the old content
                                // path. For example "rss:x content:a/b" gives "a/b", which is
                                // moved into the magazine directory as "content".
                                var newContent = Utilities.MagazineUtils.GetMagazineDirectory(rssItem.RssUrl) + "content";
                                // Like the tile move, the Url is rewritten only after the file
                                // move succeeds, so the stored Url never points at a file that was
                                // not moved.
                                try
                                {
                                    storage.MoveFile(oldContent, newContent);
                                    // Remove cuts the Url just after "content:" (IndexOf + 8 is
                                    // the prefix length), keeping everything before it and
                                    // appending the new path.
                                    rssItem.Url = rssItem.Url.Remove(rssItem.Url.IndexOf("content:") + 8) + newContent;
                                }
                                catch
                                {
                                }
                            }

                            // Only the first matching history item is carried over; any other
                            // history rows for the same RssUrl are dropped when the app tables are
                            // truncated.
                            var storeHistory = from item in storeHistoryItems.AsQueryable() where item.RssUrl == rssItem.RssUrl select item;
                            // If this rssItem has an associated history item, save data for migration
                            if (storeHistory.Count() > 0)
                            {
                                // The history item is added before the RssItem, and AddHistoryItem
                                // skips a FullUrl already stored exactly once.
                                App.GetMagazineDBContext().AddHistoryItem(storeHistory.ElementAt(0).FullUrl, storeHistory.ElementAt(0).DisplayTitle, storeHistory.ElementAt(0).RssUrl, storeHistory.ElementAt(0).MagazineState, storeHistory.ElementAt(0).MagazineAccessCount);
                            }
                            // AddRssItem replaces any existing item with the same AssociatedUrl,
                            // so two old items that share one AssociatedUrl collapse into the
                            // later one.
                            App.GetMagazineDBContext().AddRssItem(rssItem.Title, rssItem.Url, rssItem.TilePictureFileName, rssItem.AssociatedUrl, rssItem.RssUrl);
                        }

                        //truncate app db - this works because all the objects being truncated are class references, not copies
                        App.GetMagazineDBContext().SubmitChanges();
                        // The old tables are cleared only after the magazine database has been
                        // submitted, so a failure during copying leaves the source data in place.
                        App.GetDBContext().RssItems.DeleteAllOnSubmit(App.GetDBContext().RssItems);
                        App.GetDBContext().HistoryItems.DeleteAllOnSubmit(App.GetDBContext().HistoryItems);
                        App.GetDBContext().SubmitChanges();
                        break;
                    // Any exception during migration is swallowed and the version is not changed
                    // here, so the migration runs again on the next call while the version stays
                    // 2.
                    default:
                        break;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Writes the schema version and applies it with Execute; MigrateDatabase keys off this
        /// value, so setting it to 2 re-enables the version 2 migration.
        /// </summary>
        public void SetDatabaseVersion(int version)
        {
            // The version must be set before the app tries to read the db
            var dbSchemaUpdater = this.CreateDatabaseSchemaUpdater();
            dbSchemaUpdater.DatabaseSchemaVersion = version;
            dbSchemaUpdater.Execute();
        }

        /// <summary>
        /// Database file in the application's isolated storage.
        /// </summary>
        public static string DBConnectionString = "Data Source=isostore:/Magazine.sdf";

        // HistoryItems Table
        public Table<HistoryItem> HistoryItems;

        // RssItems Table
        public Table<RssItem> RssItems;

        /// <summary>
        /// Ensures that the given table is in the database - create it if it's not
        /// </summary>
        /// <typeparam name="TEntity">Table type</typeparam>
        public void VerifyTable<TEntity>()
            where TEntity : class
        {
            // Any() forces a real query; when the table does not exist, SQL CE throws and the
            // table is created from the TEntity mapping.
            Table<TEntity> table = GetTable<TEntity>();
            try
            {
                table.Any();
            }
            catch(Exception ex)
            {
                // The type is matched by name rather than caught by type; any other exception is
                // rethrown.
                if (ex.GetType().FullName == "System.Data.SqlServerCe.SqlCeException")
                {
                    var dbSchemaUpdater = this.CreateDatabaseSchemaUpdater();
                    dbSchemaUpdater.AddTable<TEntity>();
                    dbSchemaUpdater.Execute();
                    Elvelix.Utilities.AnalyticsUtils.LogEvent("Table missing", new Dictionary<string, string> { { "Table", ex.Message } });
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Get all history items
        /// </summary>
        /// <param name="items">List of items in the db</param>
        public void GetAllHistoryItems(out HistoryItem[] items)
        {
            // Reads go through App.GetMagazineDBContext() while locking this instance, so the lock
            // only serializes calls that are made on that same context.
            lock (this)
            {
                items = App.GetMagazineDBContext().HistoryItems.Cast<HistoryItem>().Select(historyItem => historyItem).ToArray();
            }
        }

        /// <summary>
        /// Add a new HistoryItem to the Windows Phone magazine database
        /// </summary>
        /// <param name="url">URL (key) of the new HistoryItem</param>
        /// <param name="displayTitle">Title of the new HistoryItem</param>
        /// <param name="rssUrl">Url the feed containing this item as a HistoryItem was loaded from</param>
        /// <param name="magazineState">The state of this magazine</param>
        /// <param name="magazineAccessCount">The number of times this magazine has been launched</param>
        /// <returns>
        /// true if the item has been added, false otherwise</returns>
        public bool AddHistoryItem(string url, string displayTitle, string rssUrl = "", int magazineState = 0, int magazineAccessCount = 0)
        {
            lock (this)
            {
                if (!string.IsNullOrWhiteSpace(url))
                {
                    // Exactly one existing row with this FullUrl blocks the insert; zero rows, or
                    // two or more, lead to another row being inserted.
                    var duplicates = from HistoryItem h in HistoryItems where h.FullUrl == url select h;
                    if (duplicates.Count() != 1)
                    {

                        // Create a new item
                        HistoryItem newItem = new HistoryItem()
                        {
                            FullUrl = url,
                            DisplayTitle = displayTitle,
                            RssUrl = rssUrl,
                            MagazineState = magazineState,
                            MagazineAccessCount = magazineAccessCount
                        };

                        // Add the item to the Elvelix store
                        HistoryItems.InsertOnSubmit(newItem);
                        // Each insert is submitted right away, so a migration loop writes one row
                        // per call.
                        SubmitChanges();
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Add a new RssItem to the WP magazine database
        /// </summary>
        /// <param name="title">Displayed title of the Rss feed</param>
        /// <param name="url">Url of the rss feed link that is copied to the primary tile</param>
        /// <param name="tilePictureFileName">File name of the picture added to the primary tile when it's pinned</param>
        /// <param name="associatedUrl">A magazine can be associated with one URL</param>
        /// <param name="rssUrl">Url of the feed containing this item, copied to the first tile when it's pinned</param>
        /// <returns>Returns true if the item was added to the database. This result does not indicate whether the item was added
        /// to the storage backup file or the tile</returns>
        public bool AddRssItem(string title, string url, string tilePictureFileName, string associatedUrl, string rssUrl)
        {
            lock (this)
            {
                // Check that the title, url and tile picture are given
                if (string.IsNullOrWhiteSpace(title) == false && string.IsNullOrWhiteSpace(url) == false && tilePictureFileName != null)
                {
                    // the order the item was found (if it already exists)
                    int foundOrder = 0;

                    // AssociatedUrl acts as the key: every existing item with it is deleted, and
                    // the new item takes over the RssOrder of the last one deleted.
                    var existingItems = from RssItem existing in RssItems where existing.AssociatedUrl == associatedUrl select existing;
                    foreach (RssItem rssItem in existingItems)
                    {
                        foundOrder = rssItem.RssOrder;
                        RssItems.DeleteOnSubmit(rssItem);
                    }
                    // The deletes are submitted before the insert, so even when validation later
                    // fails the old items are already gone.
                    SubmitChanges();

                    // An RssOrder of 0 means "not found", so an existing item stored with order 0
                    // also gets a fresh order from GetRssOrder.
                    if (foundOrder == 0)
                    {
                        foundOrder = Utilities.MagazineUtils.GetRssOrder();
                    }

                    // Create a new item
                    RssItem itemToAdd = new RssItem()
                    {
                        Title = title,
                        TilePictureFileName = tilePictureFileName,
                        Url = url,
                        RssOrder = foundOrder,
                        RssUrl = rssUrl,
                        AssociatedUrl = associatedUrl,
                        Updated = DateTime.Now.Ticks,
                        NewContent = true,
                    };

                    // Save the created item
                    if (itemToAdd != null)
                    {
                        // Add the item to the store
                        RssItems.InsertOnSubmit(itemToAdd);
                        SubmitChanges();
                        return true;
                    }
                    return false;
                }
                return false;
            }
        }

        /// <summary>
        /// Grabs all the RssItems from the database
        /// </summary>
        /// <param name="items">Returns the array of RssItems</param>
        public void GetAllRssItems(out RssItem[] items, string order = "descending", string property = "itemId")
        {
            // default sorting is by item id in descending order
            // supports order = ["descending" || "ascending"]
            // supports property = ["itemId" || "updated"]

            if (order.Equals("ascending"))
            {
                // ascending ordering
                if (property.Equals("itemId"))
                {
                    // ascending order by itemId
                    lock (this)
                    {
                        // Unknown order strings sort descending, and any property other than
                        // "itemId" sorts by Updated.
                        items = App.GetMagazineDBContext().RssItems.Cast<RssItem>().OrderBy(rssItem => rssItem.RssItemId).ToArray();
                    }
                }
                else
                {
                    // ascending order by updated time
                    lock (this)
                    {
                        items = App.GetMagazineDBContext().RssItems.Cast<RssItem>().OrderBy(rssItem => rssItem.Updated).ToArray();
                    }
                }
            }
            else
            {
                // descending ordering
                if (property.Equals("itemId"))
                {
                    // descending order by itemId
                    lock (this)
                    {
                        items = App.GetMagazineDBContext().RssItems.Cast<RssItem>().OrderByDescending(rssItem => rssItem.RssItemId).ToArray();
                    }
                }
                else
                {
                    // descending order by updated time
                    lock (this)
                    {
                        items = App.GetMagazineDBContext().RssItems.Cast<RssItem>().OrderByDescending(rssItem => rssItem.Updated).ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Method to find and update an RssItem in the database
        /// </summary>
        /// <param name="rssUrl">URL that identifies the RssItem</param>
        /// <param name="tilePictureFileName">Path to new tile picture</param>
        /// <param name="title">New title, if not null</param>
        /// <param name="url">New url, if not null</param>
        /// <param name="associatedUrl">New associatedUrl, if not null</param>
        public void SetRssItem(string rssUrl, string tilePictureFileName, string title, string url, string associatedUrl)
        {
            // A null rssUrl is ignored; it would otherwise match no row or rows with a null key.
            if (rssUrl == null)
            {
                return;
            }
            lock (this)
            {
                var existingItems = from RssItem rssItem in App.GetMagazineDBContext().RssItems where rssItem.RssUrl == rssUrl select rssItem;

                // Only a single matching row is updated; duplicates or a missing row are left
                // untouched.
                if (existingItems.Count() == 1)
                {

                    // update if at least one value is different
                    if (existingItems.First().Title != title || existingItems.First().Url != url || existingItems.First().TilePictureFileName != tilePictureFileName)
                    {
                        if (title != null)
                        {
                            existingItems.First().Title = title;
                        }

                        if (url != null)
                        {
                            existingItems.First().Url = url;
                        }

                        if (tilePictureFileName != null)
                        {
                            existingItems.First().TilePictureFileName = tilePictureFileName;
                        }

                        if (associatedUrl != null)
                        {
                            existingItems.First().AssociatedUrl = associatedUrl;
                        }

                        // Changes are tracked but not submitted here; they reach the database on
                        // the next SubmitChanges of this context.
                        existingItems.First().Updated = DateTime.Now.Ticks;
                        existingItems.First().NewContent = true;

                        // Signals the UI to reload the tiles.
                        App.rssRequiresRefresh = true;
                    }
                }
            }
        }

        /// <summary>
        /// Method to remove a badge from an rssItem, indicating that it's been updated or otherwise seen
        /// </summary>
        /// <param name="rssUrl">URL (key) that identifies this RssItem</param>
        public void RemoveBadge(string rssUrl)
        {
            if (rssUrl == null)
            {
                return;
            }
            lock (this)
            {
                // This matches on Url, not RssUrl, unlike the other lookups.
                var existingItems = from RssItem rssItem in App.GetMagazineDBContext().RssItems where rssItem.Url == rssUrl select rssItem;
                // remove the badge, but only if the tile already exists
                existingItems.Count();
                if (existingItems.Count() == 1)
                {
                    // Not submitted here; it persists with the next SubmitChanges.
                    existingItems.First().NewContent = false;
                    App.rssRequiresRefresh = true;
                }
            }
        }

        /// <summary>
        /// Method to mark an RssItem as updated, or to add it if it doesn't exist yet
        /// </summary>
        /// <param name="rssUrl">URL that identifies this RssItem</param>
        public void RssItemUpdated(string title, string url, string tilePictureFileName, string associatedUrl, string rssUrl, bool newToUser)
        {
            if (rssUrl == null)
            {
                return;
            }
            lock (this)
            {
                var existingItems = from RssItem rssItem in App.GetMagazineDBContext().RssItems where rssItem.RssUrl == rssUrl select rssItem;
                // One match is refreshed, zero matches are added as new, and two or more matches
                // are left unchanged.
                if (existingItems.Count() == 1)
                {
                    // update the timestamp
                    existingItems.First().Updated = DateTime.Now.Ticks;

                    // Updated is always bumped, but the badge is only set when newToUser is true;
                    // an existing badge is never cleared here.
                    if (newToUser)
                    {
                        // user needs to update their content, so this item now has new content
                        existingItems.First().NewContent = true;
                    }

                    // refresh UI since something changed
                    App.rssRequiresRefresh = true;
                }
                else if (existingItems.Count() == 0)
                {
                    // make a new tile for this item
                    AddRssItem(title, url, tilePictureFileName, associatedUrl, rssUrl);
                }
            }

        }

        /// <summary>
        /// Gets the magazine state for a particular url
        /// </summary>
        /// <param name="url">URL (key) of the magazine we need to lookup</param>
        /// <param name="state">Return value for state - legitimate values are above 0. -1 is returned if there is no magazine at this location</param>
        /// <param name="cnt">Return value for count - legitimate values are above 0 -1 is returned if there is no magazine at this location</param>
        /// <returns>
        /// true if the Elvelix URL given addressed a magazine, false otherwise</returns>
        public bool GetMagazineProperties(string url, out int state, out int cnt)
        {
            // get history items
            HistoryItem[] cItems;

            // set this to some value that must be changed
            state = cnt = -1;
            // Only the query runs under the lock; the result array is read outside it.
            lock (this)
            {
                cItems = App.GetMagazineDBContext().HistoryItems.Where(h => h.FullUrl == url).ToArray();
            }

            // A url with several history rows reports no magazine, and state and cnt both stay -1.
            if (cItems.Count() == 1)
            {
                state = cItems.First().MagazineState;
                cnt = cItems.First().MagazineAccessCount;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if the given magazine is already present as a duplicate
        /// </summary>
        /// <param name="fullUrl">url of the magazine</param>
        /// <param name="rssUrl">rss feed URL</param>
        /// <returns>
        /// true if this magazine is already present</returns>
        public bool GetMagazineRssIsDuplicate(string fullUrl, string rssUrl)
        {
            // get history items
            HistoryItem[] cHistoryItems;

            // get rss items
            RssItem[] cRssItems;

            lock (this)
            {
                cHistoryItems = App.GetMagazineDBContext().HistoryItems.Where(h => h.RssUrl == rssUrl).ToArray();
                cRssItems = App.GetMagazineDBContext().RssItems.Where(r => r.RssUrl == rssUrl).ToArray();
            }

            // is this marked as a duplicate already
            if (cHistoryItems.Count() > 0 && cHistoryItems.First().MagazineState == 4)
            {
                return true;
            }

            // check if there's one already on the user's tile
            if (cRssItems.Count() > 0)
            {
                // if there's an rssItem pinned to the Windows Phone tile already, mark the HistoryItem as a duplicate
                SetMagazineProperties(fullUrl, 4, -1, rssUrl);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets state and access count of the url if the url is already a magazine.
        /// No magazine will be added if it doesn't exist yet.
        /// </summary>
        /// <param name="url">URL (key) of the magazine we need to lookup</param>
        /// <param name="state">state to set to</param>
        /// <param name="cnt">count to set to</param>
        /// <returns>true if the operation succeeded, false otherwise</returns>
        public bool SetMagazineProperties(string url, int state, int cnt, string rssUrl = null)
        {
            // get history items
            HistoryItem[] cItems;
            lock (this)
            {
                cItems = App.GetMagazineDBContext().HistoryItems.Where(h => h.FullUrl == url).ToArray();
                if (cItems.Count() == 1)
                {
                    // -1 means "leave as is" for state and count, so neither can be set to -1
                    // through this method.
                    if (state != -1)
                    {
                        cItems.First().MagazineState = state;
                    }
                    if (cnt != -1)
                    {
                        cItems.First().MagazineAccessCount = cnt;
                    }
                    if (rssUrl != null)
                    {
                        cItems.First().RssUrl = rssUrl;
                    }
                    // Changes are made to tracked entities and are not submitted here.
                    return true;        //this is a magazine and its data was updated
                }
            }
            return false;           //this is not a magazine
        }

        /// <summary>
        /// Removes all history items from the database
        /// </summary>
        /// <returns>true</returns>
        public bool deleteAllHistoryItems()
        {
            lock (this)
            {
                var itemsToDelete = from HistoryItem h in HistoryItems select h;
                // Deletion is only queued; nothing is removed until SubmitChanges runs.
                HistoryItems.DeleteAllOnSubmit(itemsToDelete);
            }
            return true;
        }

        /// <summary>
        /// Removes all RssItems from the database.
        /// </summary>
        /// <returns>true</returns>
        public bool deleteAllRssItems()
        {
            RssItem[] rssItems;
            lock (this)
            {
                rssItems = (from RssItem u in RssItems select u).ToArray();
            }
            foreach (RssItem rssItem in rssItems)
            {
                // Each item is deleted and submitted separately, outside the lock taken for the
                // snapshot.
                deleteRssItem(rssItem);
            }
            return true;
        }
        /// <summary>
        /// Removes the given rssItem from the database
        /// </summary>
        /// <param name="rssItem">RssItem to remove</param>
        /// <returns>true if the items are deleted. false if the items don't exist.</returns>
        public bool deleteRssItem(RssItem rssItem)
        {
            // Checked before taking the lock, so the set of items can change between this check
            // and the delete.
            if (RssItems.Contains(rssItem))
            {
                // Set the HistoryItem referencing this RSS feed as 'normal'
                lock (this)
                {
                    // Every history item is scanned, and matching uses the "rss:" + FullUrl prefix
                    // of the RssItem's Url, or a duplicate (state 4) of the same RssUrl.
                    var itemToUpdate = from HistoryItem h in App.GetMagazineDBContext().HistoryItems select h;
                    foreach (HistoryItem item in itemToUpdate)
                    {
                        // referencing HistoryItem
                        if (rssItem.Url.StartsWith("rss:" + item.FullUrl) || (item.MagazineState == 4 && item.RssUrl == rssItem.RssUrl))
                        {
                            // Resets the history item to state 0 and count 0, so a magazine marked
                            // as a duplicate becomes normal again once its tile is removed.
                            item.MagazineState = 0;
                            item.MagazineAccessCount = 0;
                        }
                    }

                    // delete
                    RssItems.DeleteOnSubmit(rssItem);
                    SubmitChanges();
                }
                return true;
            }
            return false;
        }
    }
}
