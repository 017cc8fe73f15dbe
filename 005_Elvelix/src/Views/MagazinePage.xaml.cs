/*
 * Shows one RSS feed as panorama pages, one story per page. Each page has a title grid with a
 * background picture or the accent brush, then a summary and a read-more button. OnNavigatedTo
 * splits the "uri" query value into urlStr and a content path and shows the first cached story at
 * once. The other cached stories are added later on the UI thread, and a network refresh through
 * MagazineNetworkTransport runs when the cache is stale. Pictures that are not embedded wait in
 * backgroundImages. GetImages fetches them one at a time through the app's connection manager,
 * reading 8192-byte chunks into the shared data stream. ProcessResponse stores each picture in
 * isolated storage, draws it, and then starts the next download. itemsLoading counts pending work
 * so the progress bar is hidden only when it reaches zero or below. Leaving the page empties the
 * queue and aborts the transport.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Windows.Media.Animation;
using Elvelix.Resources;
using System.Windows.Threading;
using Microsoft.Phone.Info;
using System.Threading;
using Nokia.InAppAnalytics;
using Nokia.Browsing.Services.Controls.Elvelix;
using Microsoft.Phone.Shell;
using Elvelix.Models;
using Elvelix.Utilities;
using Microsoft.Phone.Tasks;
using ConnectionManager;

namespace Elvelix.Views
{
    public partial class MagazinePage : PhoneApplicationPage
    {
        /// <summary>
        /// Pixel height of a title grid that shows, or waits for, a picture. It is also the height
        /// the resize loops apply.
        /// </summary>
        private const int TitleHeight = 250;
        /// <summary>
        /// Chunk size of each BeginRead on an image response. responseBuffer has this size and is
        /// reused for every chunk of every image.
        /// </summary>
        private const int BUFFER_SIZE = 8192;

        /// <summary>
        /// Kept in fields so the refresh logic can disable this button while a request runs and
        /// enable it again on success or failure.
        /// </summary>
        ApplicationBarIconButton refreshFeedsAppBarButton;
        ApplicationBarIconButton shareArticleAppBarButton;

        /// <summary>
        /// Feed address taken from the "uri" query value: the text between the four-character
        /// "rss:" prefix and "content:". It is used to find the feed's database row and to build
        /// the transport.
        /// </summary>
        String urlStr;
        // Array to hold the returned data
        private byte[] responseBuffer = new byte[BUFFER_SIZE];

        /// <summary>
        /// Links a title grid to its picture URL and its feed's RssUrl. The last two together name
        /// the picture's file through MagazineUtils.GetMagazineTileImageFilePath.
        /// </summary>
        struct BackgroundImage
        {
            public String Source;
            public String RssUrl;
            public FrameworkElement Element;
            public BackgroundImage(FrameworkElement e, String s, String r)
            {
                Source = s; RssUrl = r; Element = e;
            }
        }
        /// <summary>
        /// Passed as async state to every BeginRead, so the read callback gets both the response
        /// stream and the picture it belongs to.
        /// </summary>
        struct ResponseState
        {
            public BackgroundImage bgimage;
            public Stream stream;
        }

        /// <summary>
        /// Pictures still to download. GetImages always takes index 0 and removes it. A new list is
        /// created in OnNavigatedTo and FeedsRetrieved, and it is cleared when the page is left.
        /// </summary>
        private List<BackgroundImage> backgroundImages;

        // tracks number of images loading on each thread
        private int itemsLoading;

        /// <summary>
        /// Transport of the latest refresh. StartRefreshRequest creates it, and OnNavigatedFrom
        /// aborts it and unhooks FeedsRetrieved.
        /// </summary>
        private MagazineNetworkTransport mnt;
        
        Stretch fillType = Stretch.UniformToFill;

        /// <summary>
        /// Received bytes of the current picture. ImageDownloadCompleted creates it,
        /// WebClientResponseDataCallback fills it, and ProcessResponse reads and closes it. One
        /// stream and one contentLength can be shared only because downloads run one after another.
        /// </summary>
        MemoryStream data;
        /// <summary>
        /// Content-Length of the current picture response, or 0 when the header is missing. Reading
        /// stops once data holds at least this many bytes.
        /// </summary>
        Int64 contentLength;

        /// <summary>
        /// Builds the application bar in code before InitializeComponent. The bar is minimized and
        /// has no menu, and its two buttons are kept in fields so other methods can switch them on
        /// and off.
        /// </summary>
        public MagazinePage()
        {
            ApplicationBar = new ApplicationBar();
            ApplicationBar.IsVisible = true;
            ApplicationBar.IsMenuEnabled = false;
            ApplicationBar.BackgroundColor = (Color)Resources["PhoneChromeColor"];
            ApplicationBar.Mode = ApplicationBarMode.Minimized;

            refreshFeedsAppBarButton = new ApplicationBarIconButton(new Uri("/Images/AppBar/Refresh.png", UriKind.Relative));
            refreshFeedsAppBarButton.Text = Elvelix.Resources.Labels.MagazineAppBarReloadText;
            refreshFeedsAppBarButton.Click += new EventHandler(RefreshFeedsButton_Click);
            ApplicationBar.Buttons.Add(refreshFeedsAppBarButton);
            
            shareArticleAppBarButton = new ApplicationBarIconButton(new Uri("/Images/AppBar/Share.png", UriKind.Relative));
            shareArticleAppBarButton.Text = Elvelix.Resources.Labels.MagazineAppBarShareText;
            shareArticleAppBarButton.Click += new EventHandler(ApplicationBar_Share_Click);
            ApplicationBar.Buttons.Add(shareArticleAppBarButton);

            InitializeComponent();
        }

        /// <summary>
        /// Stops the shared connection manager, clears the picture queue, and aborts and unhooks
        /// the transport before the base call.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            App.GetConnectionManager().Stop(-2);

            if (backgroundImages != null)
            {
                // With the queue empty, the next GetImages call finds nothing to do, so the chain
                // of downloads started by earlier callbacks ends.
                backgroundImages.Clear();
            }
            if (mnt != null)
            {
                mnt.Abort();
                // Unhooking keeps a late result of this transport from rebuilding the page.
                mnt.FeedsRetrieved -= new MagazineNetworkTransport.MagazineEventHandler(FeedsRetrieved);
                mnt = null;
            }
            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Shows feeds.items[0]. With firstLoad it goes into the XAML panel DefaultContent without
        /// a counter. Otherwise it goes into a new panorama page labelled "1/N". On a first load
        /// that is not a back navigation, it also adds a "loading" page and starts a network
        /// refresh.
        /// </summary>
        private void DisplayFirstStory(RssFeed feeds, bool isGoBack, bool firstLoad)
        {
            RssFeedItem item = feeds.items[0];
            RssItem[] rss;
            // Reads every stored feed row. Only the row whose Url begins with "rss:" + urlStr +
            // "content:" belongs to this page.
            App.GetMagazineDBContext().GetAllRssItems(out rss, "descending", "itemId");
            var rssQuery = from RssItem rssItem in rss.AsQueryable<RssItem>() where rssItem.Url.StartsWith("rss:" + urlStr + "content:") select rssItem;
            Grid titleGrid = new Grid();

            // The stored tile picture is used only when exactly one row matches and its picture is
            // not the default rssTile.png.
            if (rssQuery.Count() == 1 && !rssQuery.First().TilePictureFileName.Equals("Images/Tiles/rssTile.png"))
            {
                try
                {
                    titleGrid.Background = new ImageBrush();

                    // Reads the stored tile bytes. If reading or decoding throws, the catch below
                    // falls back to the accent brush at full TitleHeight, with no dark overlay.
                    MemoryStream ms = new MemoryStream(ImageUtils.GetPictureByteArray(rssQuery.First().TilePictureFileName));
                    BitmapImage bi = new BitmapImage();
                    bi.SetSource(ms);
                    ms.Dispose();

                    ((ImageBrush)titleGrid.Background).ImageSource = bi;
                    ((ImageBrush)titleGrid.Background).Stretch = fillType;
                    titleGrid.Height = TitleHeight;
                    AddOverlayBorder(titleGrid);
                }
                catch
                {
                    titleGrid.Height = TitleHeight;
                    titleGrid.Background = (Brush)Application.Current.Resources["PhoneAccentBrush"];
                }
            }
            else
            {
                // Without a picture the grid is between 150 and 250 pixels high, so the title text
                // decides the height within that range.
                titleGrid.MinHeight = 150;
                titleGrid.MaxHeight = 250;
                titleGrid.Background = (Brush)Application.Current.Resources["PhoneAccentBrush"];
            }

            if (rssQuery.Count() == 1)
            {
                // The panorama heading comes from the matched row. Without exactly one match, the
                // heading and the margin are left as they are.
                MagazinePanorama.Title = rssQuery.First().Title;
                titleGrid.Margin = new Thickness(4, 0, 0, 0);
            }

            if (firstLoad)
            {
                // n is 0 here, so AddFeedText adds no "i/n" counter.
                AddFeedText(item, titleGrid, DefaultContent, 0, 0);
            }
            else
            {
                // A cache of several stories: the first goes on a new page counted as 1 of N, and
                // DisplayCachedMagazineStories adds the rest later.
                PanoramaItem pi = new PanoramaItem();
                MagazinePanorama.Items.Add(pi);
                Grid gel = new Grid();
                pi.Content = gel;
                ScrollViewer sv = new ScrollViewer();
                gel.Children.Add(sv);
                StackPanel panelforText = new StackPanel();
                sv.Content = panelforText;
                sv.Margin = new Thickness(-8, 0, -8, 0);
                AddFeedText(item, titleGrid, panelforText, 1, feeds.items.Length);
            }
            //go back does not need to load default text
            if (!isGoBack)
            {
                if (firstLoad)
                {
                    // Offline, the cached story stays as it is, no loading page is added, and no
                    // refresh starts. Only the progress bar is hidden.
                    if (Microsoft.Phone.Net.NetworkInformation.NetworkInterface.NetworkInterfaceType == Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType.None)
                    {
                        ProgressBar.Visibility = Visibility.Collapsed;
                        return;
                    }
                    // Placeholder page whose text tells the user that articles are loading.
                    // LoadStartedByFreshDownload clears all pages once the refresh succeeds.
                    PanoramaItem pi = new PanoramaItem();
                    MagazinePanorama.Items.Add(pi);
                    Grid gel = new Grid();
                    pi.Content = gel;
                    ScrollViewer sv = new ScrollViewer();
                    gel.Children.Add(sv);
                    StackPanel panelforText = new StackPanel();
                    panelforText.Height = 550 + 65;
                    sv.Content = panelforText;
                    Grid g = new Grid();
                    TextBlock tb = new TextBlock();
                    tb.TextWrapping = TextWrapping.Wrap;
                    tb.FontSize = 30;
                    tb.Height = 150;
                    tb.Foreground = (Brush)Application.Current.Resources["PhoneForegroundBrush"];
                    tb.Text = Labels.MagazineLoadingArticlesLabel;
                    g.Children.Add(tb);
                    panelforText.Children.Add(g);
                    StartRefreshRequest();
                }
            }
        }

        /// <summary>
        /// On a back navigation the existing pages stay. If the proxy window was opened by the
        /// browser service, the refresh button is enabled again and the proxy window goes back.
        /// Without a "uri" value the page shows nothing new.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (e.NavigationMode == NavigationMode.Back)
            {
                if (App.ProxyWindow != null && App.ProxyWindow.getServiceReferer() == ConnectionManager.AppServices.ServiceReferer.BrowserService)
                {
                    refreshFeedsAppBarButton.IsEnabled = true;
                    App.ProxyWindow.GoBack();
                }
                ProgressBar.Visibility = Visibility.Collapsed;
                return;
            }
            //get url
            string rssurl = null;
            if (!NavigationContext.QueryString.TryGetValue("uri", out rssurl))
            {
                base.OnNavigatedTo(e);
                return;
            }

            // Ampersands arrive encoded as "_AAAMPERSAND_" and are restored before the value is
            // split.
            rssurl = rssurl.Replace("_AAAMPERSAND_", "&");

            // The value has the form "rss:" + feed address + "content:" + content path. For
            // example "rss:abccontent:d1" gives IndexOf 7, urlStr "abc" (Substring(4, 3)) and
            // content path "d1" (Substring(15)). The code expects "content:" after the prefix;
            // otherwise Substring throws.
            int contentUrlPathLen = rssurl.IndexOf("content:");
            urlStr = rssurl.Substring(4, contentUrlPathLen - 4);

            String rssContentPath = rssurl.Substring(contentUrlPathLen + 8);

            RssFeed feedData = MagazineUtils.LoadMagazineContent(rssContentPath, 10);
            backgroundImages = new List<BackgroundImage>();
            // With a single cached story the page behaves as on a first load and refreshes from
            // the network. With more stories, the first is shown now and the others come from the
            // cache display thread.
            if (feedData.items.Length == 1)
            {
                bool isGoBack = (e.NavigationMode == NavigationMode.Back);
                DisplayFirstStory(feedData, isGoBack, true);
            }
            else
            {
                refreshFeedsAppBarButton.IsEnabled = true;
                MagazinePanorama.Items.Clear();
                DisplayFirstStory(feedData, false, false);
            }
            // Removes the badge of the feed being opened.
            App.GetMagazineDBContext().RemoveBadge(rssurl);

            base.OnNavigatedTo(e);

            //show full cache if possible
            if (feedData.items.Length > 1)
            {
                // DisplayCachedMagazine runs on its own thread and reports through
                // FeedsRetrievedFromCache, which DisplayCachedMagazineStories handles.
                MagazineCacheDisplay mcd = new MagazineCacheDisplay();
                mcd.FeedsRetrievedFromCache += this.DisplayCachedMagazineStories;
                new Thread(mcd.DisplayCachedMagazine).Start();
            }
        }

        /// <summary>
        /// Adds the cached stories from index 1 on, since item 0 is already shown. All the work is
        /// posted to the dispatcher because it builds UI elements, and the handler is raised from
        /// the thread started in OnNavigatedTo.
        /// </summary>
        private void DisplayCachedMagazineStories()
        {
            // The query value is parsed again exactly as in OnNavigatedTo, and the cache is loaded
            // again.
            Deployment.Current.Dispatcher.BeginInvoke(
                () =>
                {
                    String rssurl = null;
                    NavigationContext.QueryString.TryGetValue("uri", out rssurl);
                    rssurl = rssurl.Replace("_AAAMPERSAND_", "&");

                    int contentUrlPathLen = rssurl.IndexOf("content:");
                    urlStr = rssurl.Substring(4, contentUrlPathLen - 4);

                    String rssContentPath = rssurl.Substring(contentUrlPathLen + 8);

                    RssFeed feedData = MagazineUtils.LoadMagazineContent(rssContentPath, 10);
                    RssItem[] rss;
                    App.GetMagazineDBContext().GetAllRssItems(out rss, "descending", "itemId");
                    var rssQuery = from RssItem rssItem in rss.AsQueryable<RssItem>() where rssItem.Url.StartsWith("rss:" + urlStr + "content:") select rssItem;
                    // With exactly one matching row its RssUrl is copied into feedData. It names
                    // the folder and file of each story's picture below.
                    if (rssQuery.Count() == 1)
                    {
                        feedData.rssUrl = rssQuery.First().RssUrl;
                    }

                    double maxHeight = -1;
                    List<Grid> grids = new List<Grid>();

                    // Each page holds a Grid, a ScrollViewer and a StackPanel, the layout that
                    // ApplicationBar_Share_Click walks.
                    for (int i = 1; i < feedData.items.Length; i++)
                    {
                        ProgressBar.Visibility = Visibility.Collapsed;

                        PanoramaItem pi = new PanoramaItem();
                        MagazinePanorama.Items.Add(pi);
                        Grid gel = new Grid();
                        pi.Content = gel;
                        ScrollViewer sv = new ScrollViewer();
                        gel.Children.Add(sv);
                        StackPanel panelforText = new StackPanel();
                        sv.Content = panelforText;
                        sv.Margin = new Thickness(-8, 0, -8, 0);

                        Grid g = new Grid();

                        // A story with an imageSrc either loads its picture from storage, if an
                        // earlier download stored it, or is queued for download with an
                        // accent-brush placeholder.
                        if (feedData.items[i].imageSrc != null)
                        {
                            String path = MagazineUtils.GetMagazineTileImageFilePath(feedData.rssUrl, feedData.items[i].imageSrc);
                            // Same path that ProcessResponse writes, so a picture downloaded once
                            // is shown from storage on later visits.
                            if (IsolatedStorageUtils.Exists(path))
                            {
                                try
                                {
                                    g.Background = new ImageBrush();

                                    MemoryStream ms = new MemoryStream(ImageUtils.GetPictureByteArray(path));
                                    BitmapImage bi = new BitmapImage();
                                    bi.SetSource(ms);
                                    ms.Dispose();

                                    ((ImageBrush)g.Background).ImageSource = bi;
                                    ((ImageBrush)g.Background).Stretch = fillType;
                                    g.Height = TitleHeight;
                                }
                                catch
                                {
                                    g.Height = TitleHeight;
                                    g.Background = (Brush)Application.Current.Resources["PhoneAccentBrush"];
                                }
                            }
                            else
                            {
                                // Not stored yet: the grid keeps the accent brush at least
                                // TitleHeight high until ProcessResponse replaces the background.
                                g.MinHeight = TitleHeight;
                                g.Background = (Brush)Application.Current.Resources["PhoneAccentBrush"];
                                backgroundImages.Add(new BackgroundImage(g, feedData.items[i].imageSrc, feedData.rssUrl));
                                maxHeight = TitleHeight;
                            }
                            AddOverlayBorder(g);
                        }
                        else
                        {
                            g.MinHeight = 150;
                            g.MaxHeight = 250;
                            g.Background = (Brush)Application.Current.Resources["PhoneAccentBrush"];
                        }

                        g.Margin = new Thickness(4, 0, 0, 0);
                        grids.Add(g);

                        AddFeedText(feedData.items[i], g, panelforText, i + 1, feedData.items.Length);
                    }

                    // Raises grids lower than maxHeight to it. maxHeight stays -1 when no picture
                    // was queued, so then no grid is changed.
                    foreach (Grid g in grids)
                    {
                        //resize to normal
                        if (g.ActualHeight < maxHeight)
                        {
                            g.Height = maxHeight;
                        }
                    }

                    try
                    {
                        // Refreshes when the cached timestamp is older than mc_CacheTimerValue
                        // minutes. For example, a cache 40 minutes old with a setting of 30
                        // triggers a refresh. A refresh replaces the queue in FeedsRetrieved, so
                        // queued pictures are fetched only when the cache is fresh.
                        if ((DateTime.Now - DateTime.Parse(feedData.timestamp)).TotalMinutes > App.AppSettings.mc_CacheTimerValue)
                        {
                            StartRefreshRequest();
                        }
                        //images left to download
                        else if (backgroundImages.Count() > 0)
                        {
                            //start a background thread to download unshown images
                            new Thread(GetImages).Start();
                        }
                    }
                    catch (Exception)
                    {
                        // A timestamp that cannot be parsed is treated as stale.
                        StartRefreshRequest();
                    }
                });
        }

        /// <summary>
        /// Raised by the transport when a feed arrives. It resets the picture queue, counts the
        /// feed request as done and posts the rebuild to the UI thread.
        /// </summary>
        private void FeedsRetrieved(object sender, MagazineEventArgs e)
        {
            refreshFeedsAppBarButton.IsEnabled = true;            
            backgroundImages = new List<BackgroundImage>();
           
            // StartRefreshRequest set the count to 1, so the finished feed request normally brings
            // it back to 0.
            itemsLoading--;

            // Adds the data used in kilobytes, rounded up: 1500 bytes count as 2.
            App.AppSettings.ds_TotalMagazineDataUsed += (long)Math.Ceiling(e.Feed.contentLength / 1024d);

            Deployment.Current.Dispatcher.BeginInvoke(() => LoadStartedByFreshDownload(e));
        }

        /// <summary>
        /// Replaces every page with the freshly downloaded stories. It then updates the feed's tile
        /// picture and stored content, and starts fetching pictures that were not embedded.
        /// </summary>
        private void LoadStartedByFreshDownload(MagazineEventArgs e)
        {
            // A feed without an items array is reported as a failure, and the current pages are
            // kept.
            if (e.Feed.items == null)
            {
                ProgressBar.Visibility = Visibility.Collapsed;
                MessageBox.Show(Elvelix.Resources.Labels.MagazineFailedToRetrieveFeedsLabel);
                return;
            }

            // When enabled, the first title is prefixed with the local time of the download.
            if (App.AppSettings.EnableMagazineTimestampDisplay)
            {
                e.Feed.items[0].title = DateTime.Now.ToString() + " " + e.Feed.items[0].title;
            }
                
            // The feed's picture folder is emptied before the rebuild, so pictures of old stories
            // do not stay. Pictures still needed are downloaded into it again.
            double maxHeight = -1;
            List<Grid> grids = new List<Grid>();

            //clear the folder for images
            IsolatedStorageUtils.EmptyFolder(MagazineUtils.GetMagazineDirectory(e.Feed.rssUrl));

            MagazinePanorama.Items.Clear();
            for (int i = 0; i < e.Feed.items.Length; i++)
            {
                ProgressBar.Visibility = Visibility.Collapsed;

                PanoramaItem pi = new PanoramaItem();
                MagazinePanorama.Items.Add(pi);
                Grid gel = new Grid();
                pi.Content = gel;
                ScrollViewer sv = new ScrollViewer();
                gel.Children.Add(sv);
                StackPanel panelforText = new StackPanel();
                sv.Content = panelforText;
                sv.Margin = new Thickness(-8, 0, -8, 0);

                Grid g = new Grid();

                //add background
                if (e.Feed.items[i].image != null)
                {
                    // An embedded picture arrives as Base64 text and is decoded straight into the
                    // brush, with no download.
                    g.Background = new ImageBrush();

                    MemoryStream ms = new MemoryStream(Convert.FromBase64String(e.Feed.items[i].image));
                    BitmapImage bi = new BitmapImage();
                    bi.SetSource(ms);
                    ms.Dispose();

                    ((ImageBrush)g.Background).ImageSource = bi;
                    ((ImageBrush)g.Background).Stretch = fillType;
                    g.Height = TitleHeight;
                    maxHeight = TitleHeight;
                    AddOverlayBorder(g);
                }
                else if (e.Feed.items[i].imageSrc != null)
                {
                    // Only a URL is known: the accent brush is shown at least TitleHeight high
                    // while the picture waits in the queue.
                    g.MinHeight = TitleHeight;
                    g.Background = (Brush)Application.Current.Resources["PhoneAccentBrush"];
                    backgroundImages.Add(new BackgroundImage(g, e.Feed.items[i].imageSrc, e.Feed.rssUrl));
                    maxHeight = TitleHeight;
                    AddOverlayBorder(g);
                }
                else
                {
                    g.MinHeight = 150;
                    g.MaxHeight = 250;
                    g.Background = (Brush)Application.Current.Resources["PhoneAccentBrush"];
                }

                g.Margin = new Thickness(4, 0, 0, 0);
                grids.Add(g);

                AddFeedText(e.Feed.items[i], g, panelforText, i + 1, e.Feed.items.Length);
            }

            RssItem[] rssItems;
            App.GetMagazineDBContext().GetAllRssItems(out rssItems, "descending", "itemId");
            // Finds the feed's row by exact RssUrl. The First() calls below need such a row to
            // exist.
            var rssQuery = from RssItem rssItem in rssItems.AsQueryable<RssItem>() where rssItem.RssUrl.Equals(e.Feed.rssUrl) select rssItem;

            // The first story's picture becomes the feed's tile picture, and rssRequiresRefresh is
            // set.
            if (e.Feed.items[0].image != null)
            {
                try
                {
                    // A failed write of the tile file is ignored, and the row is still marked as
                    // updated.
                    IsolatedStorageUtils.StoreFile(rssQuery.First().TilePictureFileName, Convert.FromBase64String(e.Feed.items[0].image));
                }
                catch { }

                App.GetMagazineDBContext().RssItemUpdated(null, null, null, null, e.Feed.rssUrl, false);
                App.rssRequiresRefresh = true;
            }
            else if (!rssQuery.First().TilePictureFileName.Equals("Images/Tiles/rssTile.png"))
            {
                //no image - make sure tile image is deleted
                IsolatedStorageUtils.DeleteIfExists(rssQuery.First().TilePictureFileName);
                // Without a first picture, a custom tile file is deleted, the row goes back to the
                // default tile and its badge is removed.
                App.GetMagazineDBContext().SetRssItem(e.Feed.rssUrl, "Images/Tiles/rssTile.png", null, null, null);
                App.GetMagazineDBContext().RemoveBadge(e.Feed.rssUrl);
                App.rssRequiresRefresh = true;
            }

            // The content path is the part of the row's Url after "content:", the same path
            // OnNavigatedTo loads from, so the next visit shows this download from the cache.
            String rssContentPath = rssQuery.First().Url.Substring(rssQuery.First().Url.IndexOf("content:") + 8);
            MagazineUtils.StoreMagazineContent(e.Feed, rssContentPath);

            //start a background thread to download unshown images
            new Thread(this.GetImages).Start();

            // Raises grids lower than maxHeight to it. maxHeight is TitleHeight when any story has
            // a picture or a picture URL, and -1 otherwise.
            foreach (Grid g in grids)
            {
                //resize to normal
                if (g.ActualHeight < maxHeight)
                {
                    g.Height = maxHeight;
                }
            }

            // The bar is hidden here only when no picture download has counted itself in yet.
            if (itemsLoading <= 0)
            {
                ProgressBar.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Raised by the transport on failure. A ContentLength of -1 is logged to analytics with
        /// the feed's title and url. The UI update is posted to the dispatcher.
        /// </summary>
        private void FeedsNotRetrieved(object sender, MagazineEventArgs e)
        {
            if (e.ContentLength == -1)
            {
                AnalyticsUtils.LogEvent("Magazine received bad url", new Dictionary<string, string>()
                {
                    {"Request", e.Feed.title},
                    {"Respose", e.Feed.url}
                }
                );
            }

            Deployment.Current.Dispatcher.BeginInvoke(
                () =>
                {
                    refreshFeedsAppBarButton.IsEnabled = true;

                    ProgressBar.Visibility = Visibility.Collapsed;

                    MessageBox.Show(Elvelix.Resources.Labels.MagazineFailedToRetrieveFeedsLabel);
                });
        }

        /// <summary>
        /// Adds a black, 40% opaque layer over the whole grid so the white title text stays
        /// readable. It is added before AddFeedText adds the text, so it is the grid's first child,
        /// and ProcessResponse removes child 0 when storing a picture fails.
        /// </summary>
        private void AddOverlayBorder(Grid parentGrid)
        {
            Border br = new Border();
            br.Background = new SolidColorBrush(Colors.Black);
            br.Opacity = 0.4; //how dark the tile is
            parentGrid.Children.Add(br);
        }

        /// <summary>
        /// Fills a story page. The title grid becomes child 0 of parentPanel, the summary child 1
        /// and the button child 2. The title TextBlock is the last child of the grid.
        /// ApplicationBar_Share_Click relies on this order.
        /// </summary>
        private void AddFeedText(RssFeedItem item, Grid titleGrid, StackPanel parentPanel, int i, int n)
        {
            // n of 0 means no counter. Otherwise i/n is written at the top right, for example
            // "3/10".
            if (n > 0)
            {
                //add serial number
                TextBlock index = new TextBlock();
                index.TextWrapping = TextWrapping.Wrap;
                index.FontSize = 25;
                index.Foreground = new SolidColorBrush(Colors.White);
                index.Text = i + "/" + n;
                index.VerticalAlignment = VerticalAlignment.Top;
                index.HorizontalAlignment = HorizontalAlignment.Right;
                index.Margin = new Thickness(15, 0, 15, 15);
                titleGrid.Children.Add(index);
            }

            //add title
            TextBlock t = new TextBlock();
            t.TextWrapping = TextWrapping.Wrap;
            t.FontSize = 25;
            t.Foreground = new SolidColorBrush(Colors.White);
            t.Text = item.title;
            t.VerticalAlignment = VerticalAlignment.Bottom;
            t.Margin = new Thickness(15, 0, 8, 15);
            titleGrid.Children.Add(t);
            parentPanel.Children.Add(titleGrid);

            //add summary
            TextBlock summary = new TextBlock();
            summary.TextWrapping = TextWrapping.Wrap;
            summary.FontSize = 24;            
            summary.Margin = new Thickness(17, 20, 8, 20);            
            // A blank summary is replaced by the title, so every page shows body text.
            if (!String.IsNullOrWhiteSpace(item.summary))
            {              
                summary.Text = item.summary;
            }
            else
            {
                summary.Text = item.title;
            }
            
            // Long summaries are cut at 2020 pixels with an ellipsis after the last whole word.
            summary.MaxHeight = 2020;
            summary.TextTrimming = TextTrimming.WordEllipsis;

            parentPanel.Children.Add(summary);

            //add button to input
            Button button = new Button();
            button.Margin = new Thickness(17, 30, 8, 0);
            button.Content = Labels.MagazineClickToReadMore;
            button.Tap += new EventHandler<System.Windows.Input.GestureEventArgs>(LinkClicked);
            // The story link rides in Tag and is read by LinkClicked and by the share button.
            button.Tag = item.link;
            button.BorderThickness = new Thickness(3);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            button.MinWidth = 270;
            button.MaxWidth = 350;
            parentPanel.Children.Add(button);
        }

        /// <summary>
        /// Stores the link in the application state under "Magazine_URL" and opens the browser
        /// page. Coming back is a back navigation, so OnNavigatedTo keeps the pages as they are.
        /// </summary>
        private void LinkClicked(object sender, RoutedEventArgs e)
        {
            PhoneApplicationService.Current.State["Magazine_URL"] = ((Button)sender).Tag;
            NavigationService.Navigate(new Uri("/Views/WebBrowserPage.xaml", UriKind.Relative));
        }

        private void RefreshFeedsButton_Click(Object s, EventArgs e)
        {
            StartRefreshRequest();
        }

        /// <summary>
        /// Starts a network refresh of urlStr. Offline it does nothing, and the refresh button
        /// keeps its state.
        /// </summary>
        private void StartRefreshRequest()
        {
            if (Microsoft.Phone.Net.NetworkInformation.NetworkInterface.NetworkInterfaceType == Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType.None)
            {
                return;
            }
            refreshFeedsAppBarButton.IsEnabled = false;

            // Server endpoint and device id come from the app settings. The result comes back
            // through FeedsRetrieved or FeedsNotRetrieved.
            mnt = new MagazineNetworkTransport(urlStr, -1, App.GetConnectionManager());
            mnt.DeviceId = App.AppSettings.AcaDeviceId;
            mnt.NwtServerTcp = new System.Net.DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspRequestPort);
            mnt.FeedsRetrieved += new MagazineNetworkTransport.MagazineEventHandler(FeedsRetrieved);
            mnt.FeedNotRetrieved += new MagazineNetworkTransport.MagazineEventHandler(FeedsNotRetrieved);

            // TryRetrieveFeeds runs on its own thread. Setting itemsLoading to 1 resets any
            // earlier count to this one request.
            new Thread(mnt.TryRetrieveFeeds).Start();
            itemsLoading = 1;
            Deployment.Current.Dispatcher.BeginInvoke(
                () =>
                {
                    ProgressBar.Visibility = Visibility.Visible;
                });
        }

        /// <summary>
        /// Queues the download of backgroundImages[0] with the connection manager and removes it
        /// from the list. Only one picture is queued per call. The next call comes from the
        /// completion callbacks, which keeps downloads one at a time.
        /// </summary>
        private void GetImages()
        {
            if (backgroundImages != null && backgroundImages.Count > 0)
            {
                // Each picture counts itself in here. ImageDownloadCompleted,
                // WebClientResponseDataCallback or ProcessResponse counts it out again.
                itemsLoading++;
                Deployment.Current.Dispatcher.BeginInvoke(
                    () =>
                    {
                        ProgressBar.Visibility = Visibility.Visible;
                    });

                try
                {
                    // The BackgroundImage travels as stateData, so ImageDownloadCompleted knows
                    // which grid the response belongs to.
                    HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(new Uri(backgroundImages[0].Source));
                    WebRequestData imageRequestData = new WebRequestData()
                        {
                            webRequest = request,
                            callback = new AsyncCallback(ImageDownloadCompleted),
                            stateData = backgroundImages[0], //save last image downloaded 
                            location = "MagazineImage",
                            priority = 6
                        };

                    //Add to queue
                    App.GetConnectionManager().AddToQueue(imageRequestData);

                    // Removed only after a successful queueing. If Create or AddToQueue throws,
                    // the catch below removes it instead.
                    backgroundImages.RemoveAt(0);
                }
                catch (Exception)
                {
                    // An image that cannot be queued is dropped and the next one is tried. The list
                    // is empty here when the page was left meanwhile.
                    if (backgroundImages.Count > 0)
                    {
                        backgroundImages.RemoveAt(0);
                    }
                    if (--itemsLoading <= 0)
                    {
                        Deployment.Current.Dispatcher.BeginInvoke(
                            () =>
                            {
                                ProgressBar.Visibility = Visibility.Collapsed;
                            });
                    }
                    GetImages();
                }
            }
        }

        /// <summary>
        /// Runs when the connection manager's request completes. It takes the response, frees the
        /// manager entry and, for status 200, starts reading the body in chunks into a new data
        /// stream.
        /// </summary>
        private void ImageDownloadCompleted(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebResponse response = (HttpWebResponse)((WebRequestData)asynchronousResult.AsyncState).webRequest.EndGetResponse(asynchronousResult);

                ResponseState rs = new ResponseState();
                rs.bgimage = (BackgroundImage)((WebRequestData)asynchronousResult.AsyncState).stateData;

                // The entry is removed from the manager on success as well as in the catch below.
                App.GetConnectionManager().Remove(asynchronousResult);

                switch (response.StatusCode)
                {
                    case HttpStatusCode.OK:

                        // The header value, or 0 without it, is the length
                        // WebClientResponseDataCallback waits for.
                        String strContentLen = response.Headers["Content-Length"];
                        contentLength = strContentLen != null ? Convert.ToInt64(strContentLen) : 0;
                        data = new MemoryStream();

                        // Read the response into a Stream object.
                        Stream responseStream = response.GetResponseStream();
                        rs.stream = responseStream;
                        // The first chunk goes into responseBuffer, and the callback continues
                        // from there.
                        responseStream.BeginRead(responseBuffer, 0, BUFFER_SIZE, new AsyncCallback(WebClientResponseDataCallback), rs);

                        break;
                }
            }
            catch (Exception)
            {
                // Any failure, such as a network error from EndGetResponse, counts the picture out
                // and moves on to the next one.
                App.GetConnectionManager().Remove(asynchronousResult);

                // Hide the progress bar
                if (--itemsLoading <= 0)
                {
                    Deployment.Current.Dispatcher.BeginInvoke(
                        () =>
                        {
                            ProgressBar.Visibility = Visibility.Collapsed;
                        });
                }
                // A failed image does not stop the ones queued after it.
                GetImages();
            }
        }

        /// <summary>
        /// Appends each finished chunk to data. It either hands the complete picture to
        /// ProcessResponse or starts the next read. Reads can return fewer bytes than asked; if
        /// each returns a full buffer, a 20000-byte picture arrives as 8192, 8192 and 3616 bytes.
        /// </summary>
        private void WebClientResponseDataCallback(IAsyncResult asyncResult)
        {
            try
            {
                ResponseState rs = (ResponseState)asyncResult.AsyncState;

                Int32 sizeOfReadBuffer = rs.stream.EndRead(asyncResult);

                //write to memory stream
                data.Write(responseBuffer, 0, sizeOfReadBuffer);

                // Compared with the Content-Length captured in ImageDownloadCompleted.
                if (data.Length >= contentLength)
                {
                    ProcessResponse(contentLength, rs.bgimage);
                }
                else
                {
                    rs.stream.BeginRead(responseBuffer, 0, BUFFER_SIZE, new AsyncCallback(WebClientResponseDataCallback), rs);
                }
            }
            catch (Exception)
            {
                // Any read failure counts the picture out. The bar check runs on the UI thread.
                itemsLoading--;
                Deployment.Current.Dispatcher.BeginInvoke(
                    () =>
                    {
                        // Hide the progress bar
                        if (itemsLoading <= 0)
                        {
                            ProgressBar.Visibility = Visibility.Collapsed;
                        }
                    });

                // Each finished (in ProcessResponse) or failed download starts the next one, so
                // images are fetched one after another, never in parallel.
                GetImages();
            }
        }

        /// <summary>
        /// Saves the complete picture and shows it. data is rewound and read whole, then the bytes
        /// are written to the file named by the feed's RssUrl and the picture URL, where
        /// DisplayCachedMagazineStories finds them on later visits.
        /// </summary>
        private void ProcessResponse(Int64 clen, BackgroundImage bimg)
        {                       
            // The writes left the position at the end, so the stream is rewound before reading.
            data.Seek(0, SeekOrigin.Begin);

            //Create image brush and write to isolated storage
            Grid gelm = (Grid)bimg.Element;

            String imageFilePath = MagazineUtils.GetMagazineTileImageFilePath(bimg.RssUrl, bimg.Source);

            // Hide the progres bar
            itemsLoading--;

            byte[] bytes;
            // If reading or storing fails, the grid goes back to automatic height and loses its
            // first child, the dark overlay from AddOverlayBorder. The next picture is then
            // started.
            try
            {
                using (BinaryReader br = new BinaryReader(data))
                {
                    bytes = br.ReadBytes((int)data.Length);
                }
                IsolatedStorageUtils.StoreFile(imageFilePath, bytes);
            }
            catch
            {
                Deployment.Current.Dispatcher.BeginInvoke(
                    () =>
                    {
                        if (gelm != null)
                        {
                            gelm.Height = Double.NaN;
                            gelm.Children.RemoveAt(0);
                        }
                        if (itemsLoading <= 0)
                        {
                            ProgressBar.Visibility = Visibility.Collapsed;
                        }
                    });

                data.Close();
                GetImages();
                return;
            }

            data.Close();
            // Data used grows in whole kilobytes by integer division: 3000 bytes add 2, and 500
            // bytes add 0.
            App.AppSettings.ds_TotalMagazineDataUsed += (bytes.Length) / 1024;

            MemoryStream ms = new MemoryStream(bytes);
            // The bitmap must be built on the UI thread, so the copied bytes go there in a new
            // stream.
            Deployment.Current.Dispatcher.BeginInvoke(
                () =>
                {
                    try
                    {
                        BitmapImage bi = new BitmapImage();
                        bi.SetSource(ms);

                        ms.Dispose();

                        gelm.Background = new ImageBrush();
                        ((ImageBrush)gelm.Background).ImageSource = bi;
                        ((ImageBrush)gelm.Background).Stretch = fillType;
                        gelm.Height = TitleHeight;

                        if (itemsLoading <= 0)
                        {
                            ProgressBar.Visibility = Visibility.Collapsed;
                        }
                    }
                    catch (Exception)
                    {
                        // If the bytes cannot be decoded, the stored file is deleted.
                        // DisplayCachedMagazineStories then queues the picture for download again
                        // instead of loading the bad file.
                        IsolatedStorageUtils.DeleteIfExists(imageFilePath);
                    }
                });

            // Starts the next queued picture whether or not this one decodes.
            GetImages();
        }

        /// <summary>
        /// Shares the link of the selected page. It walks PanoramaItem, Grid, ScrollViewer (child
        /// 0) and StackPanel to the title grid (child 0) and the button (child 2), in the order
        /// AddFeedText builds them.
        /// </summary>
        private void ApplicationBar_Share_Click(object sender, EventArgs e)
        {
            try
            {
                AnalyticsUtils.LogEvent("Page Shared", null);
                ShareLinkTask shareLinkTask = new ShareLinkTask();
                //get current panorama details
                var li = (PanoramaItem)MagazinePanorama.SelectedItem;
                // Any page without this layout throws, and the exception is swallowed so nothing
                // is shared. The "loading" placeholder is one: its panel has a single child, so
                // index 2 fails.
                var scrollViewer = (ScrollViewer)((Grid)li.Content).Children.ElementAt(0);
                var stackPanelOfText = (StackPanel)scrollViewer.Content;
                var titleGrid = (Grid)(stackPanelOfText.Children)[0];
                var button = (Button)(stackPanelOfText.Children)[2];

                // The title is the last child of the title grid, because AddFeedText adds the
                // title TextBlock after the overlay and the counter.
                var titleTextBlock = (TextBlock)titleGrid.Children.ElementAt(titleGrid.Children.Count - 1);

                var uri = new Uri(button.Tag.ToString());

                shareLinkTask.Title = titleTextBlock.Text;

                shareLinkTask.LinkUri = uri;

                // Optional. The message to accompany the shared link.
                shareLinkTask.Message = string.Empty;

                shareLinkTask.Show();
            }
            catch (Exception) {};
        }
    }
}
