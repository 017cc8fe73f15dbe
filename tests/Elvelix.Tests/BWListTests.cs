/*
 * Writes a blacklist file under a fresh id into the app's isolated storage, then checks that a
 * BWList built for that id answers LIST_NOT_LOADED until LoadList has run, and matches its pattern
 * after.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using Nokia.Browsing.Services.Controls.Elvelix.Nwt;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elvelix.Tests
{
    /// <summary>The blacklist read from its stored file: CheckItem matches the listed patterns.</summary>
    public class BWListTests
    {
        [Fact]
        public void StoredListIsLoadedAndChecked()
        {
            // A new GUID each run means no file from an earlier run is found under this id.
            string listId = "test-list-" + Guid.NewGuid().ToString("N");
            using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                isf.CreateDirectory("bwlists");
                using (StreamWriter w = new StreamWriter(isf.CreateFile("bwlists/" + listId)))
                {
                    w.WriteLine("Mon, 01 Oct 2012 00:00:00 GMT");
                    w.WriteLine("86400");
                    w.WriteLine(@"^https?://([a-z]+\.)?blocked\.example\.com/");
                }
            }
            BWList list = new BWList(listId);
            Assert.Equal(BWList.CheckItemResult.LIST_NOT_LOADED, list.CheckItem("http://blocked.example.com/"));

            // A list written less than its interval ago is read from the file, without a request.
            list.LoadList(new ConnectionManager.ConnectionManager());
            Assert.Equal(BWList.CheckItemResult.Blacklisted, list.CheckItem("http://www.blocked.example.com/news"));
            Assert.Equal(BWList.CheckItemResult.LIST_ITEM_NOT_FOUND, list.CheckItem("http://www.example.com/"));
        }
    }
}
