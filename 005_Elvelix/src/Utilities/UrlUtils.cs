/*
 * Reformats and classifies address strings: it strips the scheme for display, guesses whether
 * typed text is an address or an IPv4 address, and matches addresses by domain when filtering.
 * LittleWatson keeps the last reported exception in a text file in isolated storage;
 * ReportException writes it, and CheckForPreviousException, run later, reads it, offers to email
 * it and deletes it. Both LittleWatson entry points catch and discard failures from storage, the
 * dialog and the email task.
 */
using System;
using System.Windows.Resources;
using System.Windows.Markup;
using System.Reflection;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation.Peers;
using System.Linq;
using System.IO.IsolatedStorage;

using Microsoft.Phone.Tasks;

using Elvelix;
using Elvelix.Resources;

namespace Elvelix.Utilities
{
    #region UrlUtils

    /// <summary>
    /// Some utilities and extension methods
    /// </summary>
    public sealed class UrlUtils
    {

        #region Constructor
        private UrlUtils() { }
        #endregion

        /// <summary>Extracts the site name from a url, stripping protocol part.
        /// Also removes '/' at the end if it exists.</summary>
        /// <returns>The site name (ie "www.example.com" instead of "http://www.example.com/")</returns>
        public static string GetURLWithoutProtocol(string url)
        {

            Uri uri = null;

            if (Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                string res = uri.Host;
                if (uri.AbsolutePath.Length > 1)
                {
                    res += uri.AbsolutePath;
                }
                if (uri.Query.Length > 0)
                {
                    res += uri.Query;
                }
                return res;
            }
            else
            {
                // Text that is not an absolute address comes back unchanged.
                return url;
            }
        }

        /// <summary>
        /// Very simple URL detector with few assumptions made, scalable
        /// Has known bugs:
        /// IpAddresses must be valid (no support for port)
        /// No support for usernames and passwords
        /// </summary>
        /// <param name="url">url text</param>
        /// <returns>true if it thinks it is an URL</returns>
        public static bool IsURL(string url)
        {
            bool res = false;
            if (url != null)
            {
                // Input is trimmed and lower-cased first, so the checks below only need to accept
                // lowercase letters.
                url = url.Trim();
                url = url.ToLower(CultureInfo.CurrentCulture);
                Uri uri;
                if (Uri.TryCreate(url, UriKind.Absolute, out uri) || url.StartsWith("www."))
                {
                    return true;
                }
                bool valid = true;
                // The first character must be a digit or a lowercase letter, every character must
                // be a digit, a lowercase letter or one of . / : ? = _ & - % ~ ;, and the last
                // must be a digit, a lowercase letter, '/' or '='. A failure only clears valid and
                // the scan continues, while two dots in a row return false at once.
                for (int i = 0; i < url.Length; i++)
                {
                    char c = url[i];
                    if (i == 0 && !char.IsDigit(c) && !char.IsLower(c) && char.GetUnicodeCategory(c) != UnicodeCategory.DecimalDigitNumber)
                    {
                        valid = false;
                    }
                    else if (!char.IsDigit(c) && !char.IsLower(c) && c != '.' && c != '/' && c != ':' && c != '?' && c != '=' && c != '_' && c != '&' && c != '-' && c != '%' && c != '~' && c != ';' && char.GetUnicodeCategory(c) != UnicodeCategory.DecimalDigitNumber)
                    {
                        valid = false;
                    }
                    else if (i == url.Length - 1 && !char.IsDigit(c) && !char.IsLower(c) && c != '/' && c != '=' && char.GetUnicodeCategory(c) != UnicodeCategory.DecimalDigitNumber)
                    {
                        valid = false;
                    }
                    if (c == '.' && i != 0)
                    {
                        char prev = url[i - 1];
                        if (prev == '.')
                        {
                            return false;
                        }
                    }
                }
                if (valid)
                {
                   // A dotted IPv4 address is accepted here without the ending check below.
                   if (IsIPAddress(url))
                   {
                       return true;
                   }
                    int slashIndex = url.IndexOf('/');
                    int portIndex = url.IndexOf(':');
                    // The host ends at the first ':' or '/', whichever comes first, or at the end
                    // of the text; "example.com:80/x" is cut to "example.com".
                    int termIndex = portIndex == -1 ? (slashIndex == -1 ? url.Length : slashIndex) :
                        (slashIndex == -1 || portIndex < slashIndex ? portIndex : slashIndex);
                    url = url.Substring(0, termIndex);

                    int domSplit = url.LastIndexOf('.');
                    // The text after the last dot must be non-empty and start with a lowercase
                    // letter, so "example.com" passes while "foo" and "a.1com" fail.
                    if (domSplit > -1 && domSplit < url.Length - 1)
                    {
                        int start = domSplit + 1;
                        string tld = url.Substring(domSplit + 1, termIndex - start);
                        int j = 0;
                        for(; j < tld.Length && valid != false; j++)
                        {
                            char c = tld[j];
                            if (j == 0 && !char.IsLower(c) && c != '.')
                            {
                                valid = false;
                            }
                        }
                        if (tld.Length == j)
                        {

                            if (valid)
                            {
                                res = true;
                            }
                        }
                    }
                }
            }
            return res;
        }

        /// <summary>Checks whether a string is a valid IP address. Will deal without keyerrors</summary>
        /// <param name="url">String to analyze</param>
        /// <returns></returns>
        public static bool IsIPAddress(string url)
        {
            bool ret = false;
            int i = 0;
            if (url != null)
            {
                string dom;
                string[] toks;
                dom = url.Split('/')[0];
                toks = dom.Split('.');
                if (toks.Length == 4)
                {
                    for (i = 0; i < 4; ++i)
                    {
                        if (toks[i] != null && !String.IsNullOrEmpty(toks[i]))
                        {
                            int numb;
                            try
                            {
                                // Non-numeric or overflowing parts make Convert.ToInt32 throw a
                                // FormatException or an OverflowException, both SystemExceptions,
                                // so the method returns false.
                                numb = Convert.ToInt32(toks[i]);
                            }
                            catch (SystemException )
                            {
                                return false;
                            }

                            // A part outside 0 to 255, such as 256 or -1, stops the loop with ret
                            // false.
                            ret = (numb < 0 || numb > 255) ? false : true;
                            if (!ret)
                            {
                                break;
                            }
                        }
                        else
                        {
                            // An empty part, as in "1.2.3.", is no address.
                            return false;
                        }
                    }
                }
            }
            // i stays below 4 for null input, a wrong number of parts or an early break, so each
            // of those cases gives false.
            ret = i < 4 ? false : ret;
            return ret;
        }

        /// <summary>Used in filtering the URLs via the Text Input Scope.
        /// The text is the URL domain</summary>
        /// <param name="search"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static bool TextFilterUrls(string search, string value)
        {
            Uri uri;
            // A value that is not an absolute address does not match.
            if (value != null && Uri.TryCreate(value, UriKind.Absolute, out uri))
            {
                // Compare domains; a host with no dot is compared whole
                string domain;
                domain = uri.Host;
                if (domain.LastIndexOf(".") != -1)
                {
                    domain = domain.Substring(0, domain.LastIndexOf("."));
                }
                // Contains is ordinal and case-sensitive, and a null search throws.
                if (domain.Contains(search))
                {
                    return true;
                }
            }
            return false;
        }

    }
    #endregion

    #region Little Watson

    
    public sealed class LittleWatson
    {
        /// <summary>
        /// Fixed name of the single report file; a new report replaces the previous one.
        /// </summary>
        private const string FILENAME = "LittleWatson.txt";

        private LittleWatson()
        {
        }

        internal static void ReportException(Exception ex, string extra)
        {
            try
            {
                // Get the isolated storage file
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Any earlier report is deleted first, so only the most recent exception is
                    // kept.
                    SafeDeleteFile(store);
                    // Write the error file for the next time
                    using (TextWriter writer = new StreamWriter(store.CreateFile(LittleWatson.FILENAME)))
                    {
                        writer.WriteLine("Device Info");
                        writer.WriteLine("Device : " + Microsoft.Phone.Info.DeviceStatus.DeviceManufacturer + " " +
                                               Microsoft.Phone.Info.DeviceStatus.DeviceName);
                        writer.WriteLine("Device Hardware Version: " + Microsoft.Phone.Info.DeviceStatus.DeviceHardwareVersion);
                        writer.WriteLine("Device Firmware Version: " + Microsoft.Phone.Info.DeviceStatus.DeviceFirmwareVersion);
                        writer.WriteLine(string.Empty);
                        writer.WriteLine("App Info");
                        // The version comes from the assembly's AssemblyFileVersionAttribute; if
                        // none is present, First throws and the outer catch discards the error,
                        // leaving whatever has been written so far.
                        writer.WriteLine("App Version : " + System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(false).OfType<System.Reflection.AssemblyFileVersionAttribute>().First().Version);
                        writer.WriteLine("Exception Time Stamp: " + DateTime.Now.ToString());
                        writer.WriteLine(extra);
                        writer.WriteLine(ex.Message);
                        writer.WriteLine(ex.StackTrace);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        internal static void CheckForPreviousException()
        {
            try
            {
                // Load error text from IsolatedStorage
                string contents = null;
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (store.FileExists(FILENAME))
                    {
                        // The whole report is read into memory and the file is deleted right away,
                        // so it is offered at most once, whatever the user answers.
                        using (TextReader reader = new StreamReader(store.OpenFile(FILENAME, FileMode.Open, FileAccess.Read, FileShare.None)))
                        {
                            contents = reader.ReadToEnd();
                        }
                        SafeDeleteFile(store);
                    }
                }
                // Ask the user to send the exception details
                if (contents != null)
                {
                    if (MessageBox.Show("A problem occurred the last time you ran this application. Would you like to send an email to report it?", "Problem Report", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        EmailComposeTask email = new EmailComposeTask();
                        // No recipient is filled in: the compose screen opens with the report as
                        // its body, and the user picks where to send it.
                        email.To = string.Empty;
                        email.Subject = "Nokia Elvelix auto-generated problem report";
                        email.Body = contents;
                        using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            // The file is deleted again before the compose screen opens;
                            // SafeDeleteFile ignores the error when the file is already gone.
                            SafeDeleteFile(store);
                        }
                        email.Show();
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // The finally block repeats the delete so the file is removed even when reading or
                // the dialog fails.
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    SafeDeleteFile(store);
                }
            }
        }

        private static void SafeDeleteFile(IsolatedStorageFile store)
        {
            try
            {
                // Any error, such as a missing file, is swallowed, so this can be called whether
                // or not a report exists.
                store.DeleteFile(FILENAME);
            }
            catch (Exception)
            {
            }
        }
    }

    #endregion
}
