/*
 * Updates the application's main tile and creates tiles pinned to web pages. The first active tile
 * is treated as the main tile. Its back is filled with a data-savings percentage, set to a given
 * image, or cleared. Pinned tiles open WebBrowserPage with a loadTileCode query value. Before a
 * new pinned tile is created, any existing tile for the same URL is found through the database
 * code and deleted.
 */
using System;
using System.Linq;
using Microsoft.Phone.Shell;
using Elvelix.Model;
using Elvelix.Resources;

namespace Elvelix.Utilities
{
    public sealed class TileUtils
    {
        private TileUtils() { }

        public static void UpdateApplicationTile()
        {
            // The first entry of ActiveTiles is the application's primary tile.
            ShellTile tile = ShellTile.ActiveTiles.First();
            if (tile != null)
            {
                StandardTileData tileData;
                // A saved percentage above zero is shown on the back. For example, 30 gives "30%",
                // a line break, and the label with each "[new]" replaced by a line break.
                if (App.AppSettings.ds_PecentSaved > 0)
                {
                    tileData = new StandardTileData
                    {
                        BackBackgroundImage = new Uri("Images/Tiles/ApplicationTileBack.png", UriKind.Relative),
                        BackContent = string.Format("{0}%\n{1}", App.AppSettings.ds_PecentSaved, Labels.LessDataUsedStartPageTileLabel.Replace("[new]", "\n"))
                    };
                }
                else
                {
                    tileData = new StandardTileData
                    {
                        BackBackgroundImage = new Uri("IDontExist", UriKind.Relative),
                        BackContent = String.Empty
                    };
                }

                // Update changes only the tile properties set in tileData.
                tile.Update(tileData);
            }
        }

        public static void UpdateApplicationTile(Uri pathToBackImage)
        {
            ShellTile tile = ShellTile.ActiveTiles.First();
            if (tile != null)
            {
                var tileData = new StandardTileData
                {
                    BackBackgroundImage = pathToBackImage
                };

                // Only the back background image is changed, and the other tile properties stay as
                // they were.
                tile.Update(tileData);
            }
        }

        public static void ClearApplicationTile()
        {
            ShellTile tile = ShellTile.ActiveTiles.First();
            if (tile != null)
            {
                var tileData = new StandardTileData
                {
                    BackTitle = string.Empty,
                    BackBackgroundImage = new Uri(string.Empty, UriKind.Relative)
                };

                tile.Update(tileData);
            }
        }

        public static void CreatePinnedSiteTile(string url, int tileCode, string pageTitle, string pathToImage)
        {
            // A result of -1 means the database has no tile for this URL. Any other value is the
            // code of the tile already pinned.
            int duplicateCode = App.GetDBContext().TileItemExists(url);
            if (duplicateCode != -1)
            {
                // The whole code at the end of the uri, so code 1 does not match a tile whose code
                // is 12.
                ShellTile tileToDelete = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().EndsWith("loadTileCode=" + Convert.ToString(duplicateCode)));
                if (tileToDelete != null)
                {
                    // Deleting the old tile keeps the same URL from being pinned twice.
                    tileToDelete.Delete();
                }
            }

            // pathToImage must form an absolute URI, or the Uri constructor throws before any tile
            // is created.
            var tileData = new StandardTileData
            {
                BackgroundImage = new Uri(pathToImage, UriKind.Absolute),
                BackBackgroundImage = new Uri("/Images/Tiles/pinTile_back.png", UriKind.Relative),
                BackTitle = pageTitle
            };
            // The tile code is placed at the end of the navigation URI, which is what the EndsWith
            // lookup above relies on.
            ShellTile.Create(new Uri("/Views/WebBrowserPage.xaml?loadTileCode=" + tileCode, UriKind.Relative), tileData);
        }
    }
}
