/*
 * Keeps downloaded magazine feeds in isolated storage: each feed gets a folder under "magazine/"
 * named from its sanitized address, and its items are saved to and read back from a line-based
 * text file. StoreMagazineContent and LoadMagazineContent must agree on that layout: a versioned
 * header, a timestamp, and four fields per item, each preceded by two blank lines. The class also
 * hands out increasing order numbers for new RSS items and removes stored items together with
 * their folders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Resources;

using Nokia.Browsing.Services.Controls.Elvelix;

using Elvelix.Models;

namespace Elvelix.Utilities
{
    public sealed class MagazineUtils
    {
        #region Data members

        /// <summary>
        /// Shared by every GetRssOrder call: the counter is seeded from the database only once and
        /// then grows by one per call.
        /// </summary>
        private static bool rssOrderInitialized = false;
        private static int rssOrder = 0;

        #endregion

        #region Constructors

        private MagazineUtils() { }

        #endregion

        public static string GetMagazineDirectory(string rssUrl)
        {
            string directory = "magazine/" + FormatFileDirName(rssUrl);
            IsolatedStorageUtils.CreateFolder(directory);
            return directory + "/";
        }

        public static string GetMagazineTileImageFilePath(string rssUrl, string imgSrc)
        {
            if (rssUrl != null && imgSrc != null)
            {
                // The substring starts at the last '/' and includes it, and FormatFileDirName then
                // strips it, so ".../img/a.jpg" gives "a.jpg"; a source with no '/' makes
                // Substring throw.
                string fileName = imgSrc.Substring(imgSrc.LastIndexOf("/"));

                return GetMagazineDirectory(rssUrl) + FormatFileDirName(fileName);
            }
            else
            {
                return null;
            }
        }

        public static string GetMagazineFirstTileImageFilePath(string rssUrl)
        {
            if (rssUrl != null)
            {
                return GetMagazineDirectory(rssUrl) + "firstImage.img";
            }
            else
            {
                return null;
            }
        }

        public static string FormatFileDirName(string name)
        {
            // Removes the characters not allowed in file names without replacing them, so distinct
            // inputs such as "a/b" and "ab" map to the same name.
            string s = name.Replace("\\", String.Empty);
            s = s.Replace("/", String.Empty);
            s = s.Replace("?", String.Empty);
            s = s.Replace(":", String.Empty);
            s = s.Replace("*", String.Empty);
            s = s.Replace("\"", String.Empty);
            s = s.Replace(">", String.Empty);
            s = s.Replace("<", String.Empty);
            s = s.Replace("|", String.Empty);

            return s;
        }

        public static void StoreMagazineContent(RssFeed feeds, String fname)
        {
            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (StreamWriter write = new StreamWriter(iso.OpenFile(fname, FileMode.Create)))
                {
                    // Produces "Elvelix_Magazine_Format v1", which must keep the prefix
                    // ParseVersion checks.
                    write.WriteLine("Elvelix_Magazine_Format v" + Constants.MagazineFormatVersion);
                    write.WriteLine();
                    write.WriteLine(DateTime.Now.ToString());

                    // Each field goes on its own line after two blank lines, and a null field is
                    // written as an empty line; a field containing a line break would shift every
                    // later read in LoadMagazineContent.
                    for (int i = 0; i < feeds.items.Length; i++)
                    {
                        write.WriteLine();
                        write.WriteLine();
                        if (feeds.items[i].title == null)
                        {
                            write.WriteLine();
                        }
                        else
                        {
                            write.WriteLine(feeds.items[i].title);
                        }

                        write.WriteLine();
                        write.WriteLine();
                        if (feeds.items[i].link == null)
                        {
                            write.WriteLine();
                        }
                        else
                        {
                            write.WriteLine(feeds.items[i].link);
                        }

                        write.WriteLine();
                        write.WriteLine();
                        if (feeds.items[i].summary == null)
                        {
                            write.WriteLine();
                        }
                        else
                        {
                            write.WriteLine(feeds.items[i].summary);
                        }

                        write.WriteLine();
                        write.WriteLine();
                        if (feeds.items[i].imageSrc != null)
                        {
                            write.WriteLine(feeds.items[i].imageSrc);
                        }
                        else
                        {
                            write.WriteLine();
                        }
                    }

                    write.WriteLine();

                    write.Close();
                }
            }
        }

        public static RssFeed LoadMagazineContent(String fname, int count = 10)
        {
            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                RssFeed feeds = new RssFeed();

                StreamReader reader;
                try {
                    // A file that cannot be opened yields a feed holding one empty item, with no
                    // version or timestamp set, rather than an error.
                    reader = new StreamReader(iso.OpenFile(fname, FileMode.Open, FileAccess.Read));
                } catch {
                    feeds.items = new RssFeedItem[1];
                    feeds.items[0] = new RssFeedItem();
                    return feeds;
                }

                try {
                    // A header that cannot be parsed, such as the null returned for an empty file
                    // or a non-numeric version, closes the reader and rethrows.
                    feeds.version = MagazineUtils.ParseVersion(reader.ReadLine());
                } catch {
                    reader.Close();
                    throw;
                }
                // Version 0 means no recognised header, so the file is reopened and parsing
                // restarts at its first line as a title, with the timestamp set to "0".
                if (feeds.version == 0)
                {
                    // This is not the current format
                    feeds.timestamp = "0";
                    reader.Close();
                    reader = new StreamReader(iso.OpenFile(fname, FileMode.Open, FileAccess.Read));
                }
                else{
                    // Skips the blank line after the header, reads the timestamp, then skips the
                    // two blank lines that open the first item.
                    reader.ReadLine();
                    feeds.timestamp = reader.ReadLine();
                    reader.ReadLine();
                    reader.ReadLine();
                }

                List<RssFeedItem> items = new List<RssFeedItem>();

                // Reads at most count items, 10 by default; a count of zero or less reads none and
                // gives an empty array.
                for (; !reader.EndOfStream && count > 0; count--)
                {
                    RssFeedItem item = new RssFeedItem();

                    // Reads title, link, summary and image source with two skipped lines between
                    // each. The two reads after Add consume the next item's leading blank lines,
                    // or the writer's closing blank line at the end.
                    item.title = reader.ReadLine();
                    reader.ReadLine();
                    reader.ReadLine();
                    item.link = reader.ReadLine();
                    reader.ReadLine();
                    reader.ReadLine();
                    item.summary = reader.ReadLine();
                    reader.ReadLine();
                    reader.ReadLine();
                    item.imageSrc = reader.ReadLine();
                    // Empty title, link and summary stay empty strings; only an empty image source
                    // is turned back into null, matching how the writer stored a null.
                    if (item.imageSrc == String.Empty)
                    {
                        item.imageSrc = null;
                    }

                    items.Add(item);
                    reader.ReadLine();
                    reader.ReadLine();
                }

                reader.Close();
                feeds.items = items.ToArray();

                return feeds;
            }
        }

        public static ObservableCollection<RssItem> rssItems = new ObservableCollection<RssItem>();

        public static void deleteAllRssItems()
        {
            RssItem[] items;
            // Each item's Url holds "content:" followed by a storage path; the folder deleted is
            // that path minus its last segment, so "content:magazine/abc/page.html" removes
            // "magazine/abc".
            App.GetMagazineDBContext().GetAllRssItems(out items, "descending", "itemId");

            foreach (RssItem item in items)
            {
                String name = item.Url.Substring(item.Url.IndexOf("content:") + 8);
                String folder = name.Remove(name.LastIndexOf("/"));

                IsolatedStorageUtils.DeleteFolder(folder, true);
            }

            // Database rows are cleared only after their folders, because the folder paths are
            // read from those rows.
            App.GetMagazineDBContext().deleteAllRssItems();
        }

        public static int GetRssOrder()
        {
            // On first use, the counter starts from the RssOrder of the first item returned by the
            // descending itemId query, or from 0 when there are no items, so an empty database
            // hands out 1 first.
            if (!rssOrderInitialized)
            {
                RssItem[] rssItems;
                App.GetMagazineDBContext().GetAllRssItems(out rssItems, "descending", "itemId");
                if (rssItems.Count() > 0)
                {
                    rssOrder = rssItems.ElementAt(0).RssOrder;
                }

                rssOrderInitialized = true;
            }
            return ++rssOrder;
        }

        /// <summary>
        /// 25 is the length of "Elvelix_Magazine_Format v". A header with a non-numeric suffix makes
        /// Int32.Parse throw.
        /// </summary>
        public static int ParseVersion(String line)
        {
            // A null line, as read from an empty file, makes StartsWith throw.
            if (!line.StartsWith("Elvelix_Magazine_Format v"))
            {
                return 0; // Old format documented with 0
            }
            else
            {
                return Int32.Parse(line.Remove(0, 25));
            }
        }
    }
}
