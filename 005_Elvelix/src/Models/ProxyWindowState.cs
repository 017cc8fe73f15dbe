/*
 * Maps one row of a LINQ to SQL table that holds per-window state: a page title, a content
 * location, a thumbnail location and an active flag. Each property setter compares the new value
 * with the stored one. Only when they differ does it raise the inherited changing notification,
 * assign the field, then raise the changed notification, so assigning an equal value produces no
 * events. Rows are keyed on ProxyWindowStateItemID together with WindowID.
 */
using System.Data.Linq.Mapping;

namespace Elvelix.Models
{
    [Table]
    public class ProxyWindowState : ElvelixModel
    {
        private int proxyWindowStateItemID;

        /// <summary>
        /// The database assigns this identity value on insert, and AutoSync.OnInsert copies it back
        /// into the property once the insert is submitted; until then a new object holds the int
        /// default of 0.
        /// </summary>
        [Column(IsPrimaryKey = true, CanBeNull = false, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "INT NOT NULL Identity")]
        public int ProxyWindowStateItemID
        {
            get
            {
                return proxyWindowStateItemID;
            }

            set
            {
                if (proxyWindowStateItemID != value)
                {
                    // Changing is raised before the field is written so listeners still see the
                    // old value, and changed follows after the write.
                    NotifyPropertyChanging("ProxyWindowStateItemID");
                    proxyWindowStateItemID = value;
                    NotifyPropertyChanged("ProxyWindowStateItemID");
                }
            }
        }

        private int windowID;
        /// <summary>
        /// A second column marked IsPrimaryKey makes LINQ to SQL treat both columns as one
        /// composite key, so identity lookups and updates match on the pair.
        /// </summary>
        [Column(IsPrimaryKey = true)]
        public int WindowID
        {
            get
            {
                return windowID;
            }

            set
            {
                if (windowID != value)
                {
                    NotifyPropertyChanging("WindowID");
                    windowID = value;
                    NotifyPropertyChanged("WindowID");
                }
            }
        }

        private string pageTitle;
        [Column]
        public string PageTitle
        {
            get
            {
                return pageTitle;
            }

            set
            {
                if (pageTitle != value)
                {
                    NotifyPropertyChanging("PageTitle");
                    pageTitle = value;
                    NotifyPropertyChanged("PageTitle");
                }
            }
        }

        private string contentLocation;
        [Column]
        public string ContentLocation
        {
            get
            {
                return contentLocation;
            }

            set
            {
                if (contentLocation != value)
                {
                    NotifyPropertyChanging("ContentLocation");
                    contentLocation = value;
                    NotifyPropertyChanged("ContentLocation");
                }
            }
        }

        private bool isActive;

        [Column]
        public bool IsActive
        {
            get
            {
                return isActive;
            }

            set
            {
                if (isActive != value)
                {
                    NotifyPropertyChanging("IsActive");
                    isActive = value;
                    NotifyPropertyChanged("IsActive");
                }
            }
        }

        private string thumbnailLocation;
        [Column]
        public string ThumbnailLocation
        {
            get
            {
                return thumbnailLocation;
            }

            set
            {
                if (thumbnailLocation != value)
                {
                    NotifyPropertyChanging("ThumbnailLocation");
                    thumbnailLocation = value;
                    NotifyPropertyChanged("ThumbnailLocation");
                }
            }
        }
    }
}
