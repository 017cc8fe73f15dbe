using System;
using System.IO;
using System.IO.IsolatedStorage;

namespace Elvelix.Utilities
{
    /// <summary>
    /// Unpacks zip archives from isolated storage into an isolated storage folder.
    /// </summary>
    class UnzipUtils
    {
        /// <summary>
        /// Extract a zip file into a folder
        /// </summary>
        /// <param name="archiveFilenameIn">File to be extracted. Must be in isolated storage root</param>
        /// <param name="outFolder">Target. Will be created if it does not exist</param>
        /// <param name="preserveStructure">If true, the zip structure will be preserved in destination</param>
        public static bool ExtractZipFileToIso(string archiveFilenameIn, string outFolder, bool preserveStructure = true)
        {
            // Stays true unless an exception is thrown; entries skipped by the path check do not
            // make the result false.
            bool isSuccessStatus = true;

            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            using (var fileStream = storage.OpenFile(archiveFilenameIn, FileMode.Open))
            {
                try
                {

                    SharpGIS.UnZipper unzipper = new SharpGIS.UnZipper(fileStream);

              

                    // Make sure it exists
                    IsolatedStorageUtils.CreateFolder(outFolder);

                    foreach (string currentFile in unzipper.FileNamesInZip)
                    {
                        string filename = currentFile;
                        var stream = unzipper.GetFileStream(currentFile);

                        if (!preserveStructure)
                        {
                            // Flattening keeps only the file name, so two entries with the same
                            // name in different zip folders end up in one file and the later one
                            // wins.
                            filename = Path.GetFileName(currentFile);
                        }

                        // Entries whose name is rooted, holds a drive colon or climbs with ".."
                        // are skipped, so nothing is written outside outFolder.
                        if (!IsInsideFolder(filename))
                            continue;

                        string outPath = Path.Combine(outFolder, filename);

                        string dir = Path.GetDirectoryName(outPath);
                        // Only matters when the structure is preserved; with flattened names the
                        // folder is outFolder, which already exists.
                        if (!String.IsNullOrEmpty(dir) && !storage.DirectoryExists(dir))
                            storage.CreateDirectory(dir);
                        // WriteStream creates a new file only: a file left by an earlier update is removed first.
                        if (storage.FileExists(outFolder + "/" + filename))
                            storage.DeleteFile(outFolder + "/" + filename);
       
                            IsolatedStorageUtils.WriteStream(outFolder + "/" + filename, stream);
                     
                    }
                }
                catch (Exception ex)
                {
                    // Any failure part way through leaves the files already written in place and
                    // only reports false.
                    isSuccessStatus = false;
                   
                }
                finally
                {
                    if (fileStream != null)
                        fileStream.Close();
                }

                return isSuccessStatus;
            }
        }

        /// <summary>
        /// Returns false for null, rooted paths, paths with ':' and any path with a ".." segment
        /// split on either slash.
        /// </summary>
        private static bool IsInsideFolder(string relativePath)
        {
            if (relativePath == null)
                return false;

            if (relativePath.StartsWith("/") || relativePath.StartsWith("\\") || relativePath.Contains(":"))
                return false;

            foreach (string segment in relativePath.Split('/', '\\'))
            {
                if (segment == "..")
                    return false;
            }

            return true;
        }


    }
}
