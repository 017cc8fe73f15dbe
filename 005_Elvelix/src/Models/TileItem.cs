/*
 * Maps a LINQ to SQL table row with a database-generated identity key, a URL string and an integer
 * code; each setter raises the inherited changing and changed notifications around the write, and
 * only when the value actually differs.
 */
using System.Data.Linq.Mapping;
using Microsoft.Phone.Data.Linq.Mapping;

namespace Elvelix.Models
{

    [Table]
    public class TileItem : ElvelixModel
    {
        //ROWID
        private int itemID;
        /// <summary>
        /// The database assigns the identity, and AutoSync.OnInsert copies it back after the insert
        /// is submitted.
        /// </summary>
        [Column(IsPrimaryKey = true, CanBeNull = false, IsDbGenerated = true, AutoSync = AutoSync.OnInsert, DbType = "INT NOT NULL Identity")]
        public int ItemID
        {
            get
            {
                return itemID;
            }
            set
            {
                if (itemID != value)
                {
                    NotifyPropertyChanging("ItemID");
                    itemID = value;
                    NotifyPropertyChanged("ItemID");
                }
            }
        }

        private string fullURL;
        [Column]
        public string FullURL
        {
            get
            {
                return fullURL;
            }
            set
            {
                if (fullURL != value)
                {
                    NotifyPropertyChanging("FullURL");
                    fullURL = value;
                    NotifyPropertyChanged("FullURL");
                }
            }
        }

        private int tileCode;
        [Column]
        public int TileCode 
        {
            get
            {
                return tileCode;
            }
            set 
            {
                // Assigning the current code again does nothing, so no change is recorded for this
                // column.
                if (tileCode != value)
                {
                    NotifyPropertyChanging("TileCode");
                    tileCode = value;
                    NotifyPropertyChanged("TileCode");
                }
            }
        }
    }
    
}
