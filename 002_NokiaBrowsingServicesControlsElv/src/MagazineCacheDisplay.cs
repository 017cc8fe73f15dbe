/*
 * Raises FeedsRetrievedFromCache, which takes no arguments, whenever DisplayCachedMagazine is
 * called, so subscribers can react to that call.
 */
using System.IO.IsolatedStorage;
using ConnectionManager;

namespace Nokia.Browsing.Services.Controls.Elvelix
{
    public class MagazineCacheDisplay
    {
        public delegate void MagazineDisplayHandler();
        public event MagazineDisplayHandler FeedsRetrievedFromCache;

        public void DisplayCachedMagazine()
        {
            FeedsRetrievedFromCache();
        }
    }
}
