/*
 * Maps a LINQ to SQL table whose rows carry several text columns (a title, two links, a feed
 * address and a picture file name), an integer order, a long update value and a boolean flag.
 * RssItemId is the only key column and is generated by the database. Every setter follows the same
 * guard. When the incoming value equals the stored one nothing happens. Otherwise the inherited
 * changing notification is raised, the field is written, and then the changed notification is
 * raised.
 */
using System.Data.Linq.Mapping;
using Microsoft.Phone.Data.Linq.Mapping;
namespace Elvelix.Models
{
    [Table]
    public class RssItem : ElvelixModel
    {      
        private string title;
        [Column]
        public string Title
        {
            get
            {
                return title;
            }

            set
            {
                // The != here is string value equality, so a title that differs only in casing
                // counts as a change, while assigning null over null does not.
                if (title != value)
                {
                    NotifyPropertyChanging("Title");
                    title = value;
                    NotifyPropertyChanged("Title");
                }
            }
        }

        private int rssItemId;
        /// <summary>
        /// IsDbGenerated with an Identity DbType leaves the value to the database, and
        /// AutoSync.OnInsert reads it back after the insert, so code should not rely on the value
        /// until changes are submitted.
        /// </summary>
        [Column(IsPrimaryKey = true, CanBeNull = false, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "INT NOT NULL Identity")]
        public int RssItemId
        {
            get
            {
                return rssItemId;
            }
            set
            {
                if (rssItemId != value)
                {
                    NotifyPropertyChanging("RssItemId");
                    rssItemId = value;
                    NotifyPropertyChanged("RssItemId");
                }
            }
        }

        private string url;
        [Column]
        public string Url
        {
            get
            {
                return url;
            }
            set
            {
                if (url != value)
                {
                    NotifyPropertyChanging("Url");
                    url = value;
                    NotifyPropertyChanged("Url");
                }
            }
        }

        private string rssUrl;
        [Column]
        public string RssUrl
        {
            get
            {
                return rssUrl;
            }
            set
            {
                if (rssUrl != value)
                {
                    NotifyPropertyChanging("RssUrl");
                    rssUrl = value;
                    NotifyPropertyChanged("RssUrl");
                }
            }
        }

        private string tilePictureFileName;
        [Column]
        public string TilePictureFileName
        {
            get
            {
                return tilePictureFileName;
            }
            set
            {
                if (tilePictureFileName != value)
                {
                    NotifyPropertyChanging("TilePictureFileName");
                    tilePictureFileName = value;
                    NotifyPropertyChanged("TilePictureFileName");
                }
            }
        }

        private int rssOrder;
        [Column]
        public int RssOrder
        {
            get
            {
                return rssOrder;
            }
            set
            {
                // Nothing here keeps RssOrder values unique or contiguous across rows; each value
                // is stored exactly as assigned.
                if (rssOrder != value)
                {
                    NotifyPropertyChanging("RssOrder");
                    rssOrder = value;
                    NotifyPropertyChanged("RssOrder");
                }
            }
        }

        private string associatedUrl;
        [Column]
        public string AssociatedUrl
        {
            get
            {
                return associatedUrl;
            }
            set
            {
                if (associatedUrl != value)
                {
                    NotifyPropertyChanging("AssociatedUrl");
                    associatedUrl = value;
                    NotifyPropertyChanged("AssociatedUrl");
                }
            }
        }

        private long updated;
        [Column]
        public long Updated
        {
            get
            {
                return updated;
            }
            set
            {
                // Updated is compared as a raw long, so any difference at all, even one unit,
                // counts as a change and raises the notifications.
                if (updated != value)
                {
                    NotifyPropertyChanging("Updated");
                    updated = value;
                    NotifyPropertyChanged("Updated");
                }
            }
        }

        private bool newContent;
        [Column]
        public bool NewContent
        {
            get
            {
                return newContent;
            }
            set
            {
                // Setting NewContent to the value it already holds raises nothing, while toggling
                // it true and then false raises two changing/changed pairs.
                if (newContent != value)
                {
                    NotifyPropertyChanging("NewContent");
                    newContent = value;
                    NotifyPropertyChanged("NewContent");
                }
            }
        }
    }
}
