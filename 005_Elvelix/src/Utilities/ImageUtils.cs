/*
 * Reads image bytes and renders images into bitmaps that are written to isolated storage.
 * GetPictureByteArray first tries the name as an application resource and then falls back to
 * isolated storage. It returns null when the data is missing, empty or fails to read. The
 * tile-image methods place elements on a Canvas and render it into a WriteableBitmap. That bitmap
 * is then saved as a JPEG or turned into bytes. SaveImage writes an already loaded BitmapImage as
 * a JPEG under the given name.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Coding4Fun.Phone.Controls;

namespace Elvelix.Utilities
{
    public sealed class ImageUtils
    {
        /// <summary>
        /// The private constructor blocks instances, so every member is used through the type.
        /// </summary>
        private ImageUtils() { }

        public static byte[] GetPictureByteArray(string fileName)
        {
            try
            {
                var uriFile = new Uri(fileName, UriKind.Relative);
                // GetResourceStream returns null when no packaged resource matches the relative
                // URI, which sends the lookup to isolated storage instead.
                var fileInfo = Application.GetResourceStream(uriFile);

                if (fileInfo != null)
                {
                    BinaryReader reader = new BinaryReader(fileInfo.Stream);
                    // The whole stream is read in one call, and the length is cast to int.
                    Byte[] returnBytes = reader.ReadBytes((int)fileInfo.Stream.Length);
                    reader.Dispose();
                    fileInfo = null;
                    return returnBytes;
                }
                else
                {
                    using (var myIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        IsolatedStorageFileStream isostream = myIsolatedStorage.OpenFile(fileName, FileMode.Open, FileAccess.Read);
                        BinaryReader isoReader = new BinaryReader(isostream);
                        Byte[] returnIsoBytes = isoReader.ReadBytes((int)isostream.Length);
                        isoReader.Dispose();
                        isostream.Dispose();
                        // A stored file of zero bytes is reported as null, the same as a missing
                        // or unreadable file.
                        if (returnIsoBytes.Length == 0)
                            return null;
                        return returnIsoBytes;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception in either branch, such as a file missing from isolated storage,
                // ends as null, so callers only need to check for null.
                return null;
            }
        }

        public static void CreateNewDataSavingsTileImage()
        {
            BitmapImage backTileImage = new BitmapImage(new Uri("/Images/Tiles/dataUseTile.png", UriKind.Relative));
            Image img = new Image { Source = backTileImage };
            // With no creation options the image is decoded right away instead of waiting until it
            // is displayed, so ImageOpened can fire without the Image ever being shown.
            backTileImage.CreateOptions = BitmapCreateOptions.None;
            // Rendering and saving happen in this handler only after the image has loaded. The
            // method itself returns before the file exists.
            backTileImage.ImageOpened += (sender, e) =>
            {
                // Create My Drawing
                Canvas myDrawing = new Canvas();

                // Create a TextBlock
                TextBlock text = new TextBlock();
                text.Foreground = new SolidColorBrush(Colors.White);
                text.FontSize = 32;
                text.Text = "85%";
                text.Margin = new Thickness(10, 10, 00, 00);

                // Add UIElements to My Drawing
                myDrawing.Children.Add(img);
                myDrawing.Children.Add(text);

                // Create WritableBitmap with which we do the async rendering
                WriteableBitmap wb = new WriteableBitmap(204, 100);
                // Render draws the canvas into the bitmap, and Invalidate makes the drawn pixels
                // part of the bitmap before it is saved.
                wb.Render(myDrawing, null);
                wb.Invalidate();

                using (var myIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Shared/ShellContent is the isolated storage folder whose images tiles are
                    // allowed to display.
                    string sFileName = "/Shared/ShellContent/startPageDataSavingsTile.jpg";
                    using (IsolatedStorageFileStream outFile = new IsolatedStorageFileStream(sFileName, FileMode.Create, FileAccess.Write, myIsolatedStorage))
                    {
                        // The image is saved as a 204 by 100 pixel JPEG at quality 100.
                        // FileMode.Create replaces any image left by an earlier call.
                        wb.SaveJpeg(outFile, 204, 100, 0, 100);
                    }
                }
            };


        }

        public static string CreateNewPinnedSiteTileImage(string pageTitle, BitmapImage pageImage)
        {
            string filename = pageTitle;

            try
            {
                // Colons, spaces and hyphens are removed, so "News: Top - Page" becomes
                // "NewsTopPage".
                filename = filename.Replace(":", "").Replace(" ", "").Replace("-", "");

                Image img = new Image { Source = pageImage };
                Canvas myDrawing = new Canvas();
                img.Height = 140;
                img.Width = 173;
                // With no stretching the picture keeps its pixel size and is clipped to the 173 by
                // 140 element.
                img.Stretch = Stretch.None;
                myDrawing.Children.Add(img);

                WriteableBitmap wb = new WriteableBitmap(173, 173);
                wb.Render(myDrawing, null);
                wb.Invalidate();
                wb.ToByteArray();
                return filename;
            }
            catch
            {
                // On any exception the name is returned as far as it was cleaned. A null title
                // throws at the first Replace and comes back as null.
                return filename;
            }
        }

        public static void SaveImage(BitmapImage img, string name, bool uniqueify = false)
        {
            // A blank name or a null image returns without touching storage.
            if (String.IsNullOrWhiteSpace(name) || img == null)
                return;

            using (var iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // CreateFile replaces an existing file of the same name.
                using (IsolatedStorageFileStream stream = iso.CreateFile(name))
                {
                    WriteableBitmap bitmap = new WriteableBitmap(img);
                    // The JPEG keeps the source's pixel width and height and uses quality 85.
                    bitmap.SaveJpeg(stream, bitmap.PixelWidth, bitmap.PixelHeight, 0, 85);
                    stream.Close();
                }
            }
            return;
        }

    }
}
