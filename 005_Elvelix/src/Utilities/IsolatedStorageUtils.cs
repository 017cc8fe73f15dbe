/*
 * Static helpers for the application's isolated storage: deleting, emptying and creating folders,
 * writing byte arrays or streams to files, checking for and removing files, and cleaning text for
 * use as file names. Each method opens the application's user store in its own using block, so the
 * calls share no state and can be made in any order. Paths are slash-separated and relative to the
 * store root, and the folder helpers build child paths by joining names with "/".
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Resources;

namespace Elvelix.Utilities
{
    public sealed class IsolatedStorageUtils
    {
        #region Constructor

        private IsolatedStorageUtils() { } 

        #endregion 

        /// <summary>
        /// Deletes a folder and its contents from Isolated storage.
        /// </summary>
        /// <param name="path">Path of the folder in Isolated storage, whole path must be given.</param>
        /// <param name="deleteRoot">If false, only the contents of the folder are deleted</param>
        public static void DeleteFolder(string path, bool deleteRoot = true)
        {
            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // A folder that does not exist is treated as already deleted, and the method
                // returns without error.
                if (!iso.DirectoryExists(path))
                {
                    return;
                }

                // Subfolders go first, each through a recursive call with the default deleteRoot
                // of true, so every nested folder is removed entirely even when only the contents
                // are requested. Files and subfolders are cleared before the root because
                // DeleteDirectory removes only empty folders.
                string[] dirs = iso.GetDirectoryNames(path + "/*.*");
                foreach (String dir in dirs)
                {
                    String newdir = path + "/" + dir;
                    DeleteFolder(newdir);
                }

                string[] files = iso.GetFileNames(path + "/*.*");
                foreach (String f in files)
                {
                    iso.DeleteFile(path + "/" + f);
                }

                if (deleteRoot)
                {
                    iso.DeleteDirectory(path);
                }
            }
        }
        /// <summary>
        /// Writes the whole array as the file's contents; FileMode.Create replaces any existing
        /// file of that name.
        /// </summary>
        public static void StoreFile(String name, Byte[] image)
        {
            using (IsolatedStorageFile file = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (BinaryWriter write = new BinaryWriter(file.OpenFile(name, FileMode.Create)))
                {
                    write.Write(image);
                    write.Close();
                }
            }
        }

        /// <summary>
        /// Copies the stream into a new file 2048 bytes at a time until Read returns 0.
        /// FileMode.CreateNew makes the call throw when the file already exists, and the source is
        /// read from its current position and left open.
        /// </summary>
        public static void WriteStream(String name, Stream source)
        {
            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                Stream dest = new IsolatedStorageFileStream(name, FileMode.CreateNew, iso);
                byte[] buffer = new byte[2048];
                while (true)
                {
                    int count = source.Read(buffer, 0, buffer.Length);

                    if (count <= 0)
                    {
                        dest.Flush();
                        break;
                    }

                    dest.Write(buffer, 0, count);
                }

                dest.Close();
            }
        }

        /// <summary>
        /// Copies from the source's current position to its end in 2048-byte chunks and flushes
        /// dest; neither stream is closed, so the caller keeps ownership of both.
        /// </summary>
        public static void CopyStream(Stream source, Stream dest)
        {
            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                byte[] buffer = new byte[2048];
                while (true)
                {
                    int count = source.Read(buffer, 0, buffer.Length);

                    if (count <= 0)
                    {
                        dest.Flush();
                        break;
                    }

                    dest.Write(buffer, 0, count);
                }
            }
        }

        /// <summary>
        /// Deletes file from isolated storage if it's there
        /// </summary>
        /// <param name="file">Absolute file path in isolated storage</param>
        public static bool DeleteIfExists(String file)
        {
            // Returns true only when a file was present and has been deleted; a folder of that
            // name gives false and is left alone.
            using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isf.FileExists(file))
                {
                    isf.DeleteFile(file);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
        public static bool Exists(string path)
        {
            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // True for either a file or a folder at the path, so the result does not tell the
                // two apart.
                if (iso.FileExists(path) || iso.DirectoryExists(path))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <returns>true if the folder was created or exists, false on failure</returns>
        public static bool CreateFolder(string name)
        {
            try
            {
                using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // CreateDirectory also succeeds when the folder already exists; exceptions
                    // other than the two caught below propagate to the caller.
                    isoFile.CreateDirectory(name);
                }
                return true;
            }
            catch (IsolatedStorageException)
            {
                return false;
            }
            catch (ArgumentNullException)
            {
                return false;
            }
        }

        public static void EmptyFolder(String name)
        {
            // Keeps the folder itself but removes its files and every subfolder.
            DeleteFolder(name, false);
        }

        /// <summary>
        /// Names (without the folder) of the files directly inside a folder; empty when the folder
        /// is missing.
        /// </summary>
        public static string[] GetAllFileNamesFromFolder(string path)
        {
            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!iso.DirectoryExists(path))
                {
                    return new string[0];
                }
                return iso.GetFileNames(path + "/*.*");
            }
        }

        public static string AppendPath(string folder, string name)
        {
            // Any trailing slashes on the folder collapse to a single separator, so "a/" or "a//"
            // with "b" both give "a/b".
            return folder.TrimEnd('/') + "/" + name;
        }

        public static void DeleteFile(string file)
        {
            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                iso.DeleteFile(file);
            }
        }

        public static string TextToValidFileName(string text)
        {
            // Removes the listed characters, including spaces, '/' and '&', without replacing
            // them, so "My File?.txt" becomes "MyFile.txt"; the result can be empty.
            return text.Replace("<", "").Replace(">", "").Replace(":", "").Replace("\"", "").Replace("\\", "").Replace("|", "").Replace("?", "").Replace("*", "").Replace(" ", "").Replace("/", "").Replace("&", "");

        }

        /// <summary>Truncates file names to 40 characters.
        /// If a file with the same name already exists and uniqueify is true,
        /// the old file is deleted and a random number is inserted into the file name.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="uniqueify">if true, a random number is inserted into the file name
        /// when the file exists, otherwise old file will be deleted</param>
        /// <returns></returns>
        public static string TruncateAndMakeUniqueFileName(string name, bool uniqueify)
        {
            string file = name;

            // Only the first 40 characters are kept as the base name; shorter names pass through
            // unchanged.
            if (name.Length > 40)
            {
                file = name.Substring(0, 40);
            }
            using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (uniqueify)
                {
                    Random rand = new Random();
                    if (iso.FileExists(file))
                    {
                        if (iso.FileExists(file))
                        {
                            iso.DeleteFile(file);
                        }

                        // The existing file is deleted first. The new name is built from the full,
                        // untruncated name with random digits inserted before its last four
                        // characters, so "photo.jpg" becomes "photo" + digits + ".jpg"; a name
                        // shorter than four characters makes Insert throw.
                        file = name.Insert(name.Length - 4, rand.Next().ToString());
                    }
                }
                else
                {
                    // Without uniqueify, an existing file with the truncated name is deleted and
                    // the truncated name is returned as is.
                    if (iso.FileExists(file))
                    {
                        iso.DeleteFile(file);
                    }
                }
            }
            return file;
        }

    }
}
