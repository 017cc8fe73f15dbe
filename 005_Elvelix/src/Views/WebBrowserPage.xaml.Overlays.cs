/*
 * Overlays on the browser page, driven by proxy window callbacks and user taps: the
 * download-choice panel, the Smart Text button, a Windows Live sign-in used to save a download to
 * SkyDrive, slide-in toasts, popups and the translation panel. ProxyWindowDownloadOptionEvent
 * parks the download details in text fields. The login browser's Navigating handler reads them
 * back once the redirect carries an authorization code, then hands them to a WindowsLive service,
 * whose Success or Failed handler shows a toast or error and adds to data-use counters. Toasts
 * share one timer field, toastTimer, which is non-null while a toast is showing and is cleared by
 * resetToastState. Several handlers post their UI work to the dispatcher.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Resources;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Nokia.Browsing.Services.Controls.Elvelix;
using Elvelix.Interfaces;
using Elvelix.Models;
using Elvelix.Utilities;
using Microsoft.Phone.Shell;
using Elvelix.Resources;
using System.Threading;
using System.Net.NetworkInformation;
using Nokia.InAppAnalytics;
using System.Globalization;
using ConnectionManager;
using System.Linq;
using GestureEventArgs = System.Windows.Input.GestureEventArgs;

namespace Elvelix.Views
{
    public partial class WebBrowserPage
    {
        #region Proxy Window Callbacks

        public void ProxyWindowDownloadOptionEvent(object sender, ProxyWindowEventArgs e)
        {

            // All control updates are posted to the UI thread. LoadingTickStop therefore runs
            // there and takes its direct, non-blocking path.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {

                LoadingTickStop();

                // These three TextBlocks hold the file name, page id and content location until
                // webBrowserWLLogin_Navigating reads them. The page id is written as a decimal
                // string, so Convert.ToInt32 can read it back.
                DownloadFilename.Text = e.DownloadFileName;
                DownloadPageId.Text = e.PageId.ToString();
                DownloadContentLocation.Text = e.ContentLocation;
                DownloadToSkydriveButton.IsEnabled = true;
                DownloadDecision.Visibility = Visibility.Visible;

                UrlProgressBar_Hide();
                ShowMultiWindowButton();
            });
        }

        #endregion

        public void sendTextInPostBody(string bodyText)
        {
            // The body must be set before the reload so that the new load of originalRequestedURL
            // carries it.
            App.ProxyWindow.setPostBody(bodyText);
            this.WebBrowser_LoadPage(originalRequestedURL);
        }

        #region Smart Text

        #region Smart Text: Proxy Window
        /// <summary>
        /// Unlike several other handlers here, this one updates the universal bar directly on the
        /// thread that raises the event.
        /// </summary>
        public void ProxyWindowTextSelectedEvent(object sender, ProxyWindowEventArgs e)
        {
            // Store the selected text
            smartTextSelectedText = e.SelectedText;
            // Show Smart Text and hide the Universal Bar button
            this.UniversalBar.ShowSmartText();
            this.UniversalBar.HideMenuButton();
            // Set the text that will appear on the Smart Text button
            this.UniversalBar.GetSmartTextBorderLabel().Text = Labels.SmartTextSearchLabel + " \"" + smartTextSelectedText + "\"";
            // Cancels any pending full-screen switch so the bar stays visible while the Smart Text
            // button is shown. ProxyWindowTextDeselectedEvent rearms it.
            StopVisibilityTimer();
        }

        public void ProxyWindowOfflineRequestEvent(object sender, ProxyWindowEventArgs e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                          {
                                                              // An offline request reuses the refresh button
                                                              // handler, run on the UI thread.
                                                              ApplicationBar_Refresh_Click(this, new EventArgs());
                                                          });
        }

        public void ProxyWindowTextDeselectedEvent(object sender, ProxyWindowEventArgs e)
        {
            this.UniversalBar.HideSmartText();
            this.UniversalBar.ShowMenuButton();
            this.smartTextSelectedText = string.Empty;

            // The 5-second timer is rearmed only when the bar is not already full screen, so the
            // page returns to full screen after the selection is cleared.
            if (!this.UniversalBar.IsFullScreen())
            {
                StartFullScreenVisibilityTimer();
            }
        }
        #endregion

        #region Playing video

        public void ProxyWindowPlayVideoEvent(object sender, ProxyWindowEventArgs e)
        {
            // The video URL is escaped, so its own query and fragment stay in the value.
            NavigationService.Navigate(new Uri("/Views/PlayVideoBrowserPage.xaml?videourl=" + Uri.EscapeDataString(e.videoUrl), UriKind.Relative));
        }

        #endregion

        #region Smart Text: UI
        private void SmartTextBorder_Tap(object sender, GestureEventArgs e)
        {
            AnalyticsUtils.LogEvent("Smart Text Opened", null);

            // The 128-character cap counts encoded characters; the text is shortened before it is
            // escaped, so no cut falls inside a %XX sequence.
            string encodedLocation = Uri.EscapeDataString(smartTextSelectedText);
            string truncatedLocation = encodedLocation;
            // Example: 100 spaces escape to 300 characters, and each pass drops one source
            // character until 42 spaces give 126 characters, which fits. Empty text escapes to an
            // empty string, so the loop never runs.
            for (int length = smartTextSelectedText.Length; truncatedLocation.Length > 128; length--)
            {
                truncatedLocation = Uri.EscapeDataString(smartTextSelectedText.Substring(0, length - 1));
            }
            NavigationService.Navigate(new Uri("/Views/SmartTextPage.xaml?text=" + truncatedLocation, UriKind.Relative));

            // Done for now
            this.UniversalBar.HideSmartText();
            this.UniversalBar.ShowMenuButton();
        }
        #endregion
        #endregion

        private void DownloadDecision_Tap(object sender, GestureEventArgs e)
        {
            // Taps whose original source is the panel's StackPanel, ScrollViewer or Border are
            // ignored, so touching the dialog body does not close it. Any other source collapses
            // the panel.
            if (e.OriginalSource is StackPanel)
            {
                return;
            }

            if (e.OriginalSource is ScrollViewer)
            {
                return;
            }

            if (e.OriginalSource is Border)
            {
                return;
            }

            DownloadDecision.Visibility = Visibility.Collapsed;
        }
        
        #region Loading Timer

        private void LoadingTickStop()
        {
            //To avoid cross threading
            if (Deployment.Current.Dispatcher.CheckAccess())
            {
                // On the UI thread the timer can be stopped directly.
                m_loadingTimer.Stop();
            }
            else
            {
                // Off the UI thread, the stop is posted and the caller blocks until the dispatcher
                // has run it, so the timer is stopped when this method returns.
                var waitEvent = new ManualResetEvent(false);

                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    m_loadingTimer.Stop();
                    waitEvent.Set();
                });

                waitEvent.WaitOne();
            }
        }
        
        private void LoadingTick(object sender, EventArgs e)
        {
            // Float steps of 0.005 seldom land exactly on 0.3f, so the reset to 0.25 comes once the
            // value reaches it.
            m_loadingValue += 0.005f;

            // After the reset to 0.25, about ten ticks reach 0.3 again, so the value keeps cycling
            // between 0.25 and 0.3.
            if(m_loadingValue >= 0.3f)
                m_loadingValue = 0.25f;
        }
        #endregion

        private void buttonDownloadCancel_Click(object sender, RoutedEventArgs e)
        {
            DownloadDecision.Visibility = Visibility.Collapsed;
        }

        private void buttonDownloadPhone_Click(object sender, RoutedEventArgs e)
        {
        }

        private void buttonDownloadSkyDrive_Click(object sender, RoutedEventArgs e)
        {
            AnalyticsUtils.LogEvent("Download Saved to SkyDrive", null);

            // The login browser stays hidden until its first Navigated event, while the cover and
            // its indeterminate bar hide the page. The request asks for an authorization code with
            // sign-in, basic and SkyDrive-update scopes, and its redirect host is the one
            // webBrowserWLLogin_Navigating intercepts.
            webBrowserWLLogin.IsScriptEnabled = true;
            webBrowserWLLogin.Visibility = Visibility.Collapsed;
            DownloadDecision.Visibility = Visibility.Collapsed;
            WindowsLiveLoginCover.Visibility = Visibility.Visible;
            HideAddressPanel();
            WindowsLiveLoginProgressBar.IsIndeterminate = true;
            string url = String.Empty;
            url += "https://login.live.com/oauth20_authorize.srf?";
            url += "client_id=YOUR_CLIENT_ID";
            url += "&scope=wl.signin%20wl.basic%20wl.skydrive_update";
            url += "&response_type=code";
            url += "&display=touch";
            url += "&redirect_uri=http://login-callback.example/WLLogin/callback";
            webBrowserWLLogin.Navigate(new Uri(url));
        }

        private void webBrowserWLLogin_Navigating(object sender, NavigatingEventArgs e)
        {
            string url = e.Uri.ToString();

            // Only the redirect to the callback host is cancelled and handled. The sign-in pages
            // before it load normally.
            if (e.Uri.Host == "login-callback.example")
            {
                WindowsLiveLoginProgressBar.IsIndeterminate = false;
                e.Cancel = true;
                
                string query = e.Uri.Query;

                // Example: a query "?code=ab%2Fc&state=x" yields "ab%2Fc", which decodes to
                // "ab/c". A query that starts any other way, such as with an error parameter, goes
                // to the invalid-response branch.
                if (query.StartsWith("?code="))
                {
                    // The 6 skips the "?code=" prefix; further parameters after an '&' are
                    // dropped and the value is decoded.
                    var code = query.Substring(6);
                    if (code.IndexOf('&') >= 0)
                        code = code.Substring(0, code.IndexOf('&'));
                    code = Uri.UnescapeDataString(code);
                    App.AppSettings.WindowsLiveAuthCode = code;

                    WindowsLiveLoginProgressBar.IsIndeterminate = false;
                    WindowsLiveLoginCover.Visibility = Visibility.Collapsed;
                    DownloadDecision.Visibility = Visibility.Collapsed;

                    // Each save creates its own service object with the device id and server
                    // endpoint from settings. WindowsLiveSuccess or WindowsLiveFailed detaches
                    // both handlers when it finishes.
                    var windowsLiveService = new Nokia.Browsing.Services.Controls.Elvelix.WindowsLive(App.GetConnectionManager());
                    windowsLiveService.DeviceId = App.AppSettings.AcaDeviceId;
                    windowsLiveService.NwtServerTcp = new DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspRequestPort);
                    windowsLiveService.Success += WindowsLiveSuccess;
                    windowsLiveService.Failed += WindowsLiveFailed;

                    // Reads back the values stored by ProxyWindowDownloadOptionEvent for the
                    // download the user chose.
                    int pageId = Convert.ToInt32(DownloadPageId.Text);
                    string contentLocation = DownloadContentLocation.Text;
                    string fileName = DownloadFilename.Text;

                    ShowAddressPanel(false);
                    // The starting toast appears before the transfer call.
                    // DownloadSkydriveFinished later resets it before showing the finished
                    // message.
                    showDownloadStartingToast();

                    windowsLiveService.ProxyDownloadToSkyDrive(0, App.ProxyWindow.ProxyServerTCP, code, App.AppSettings.AcaDeviceId, pageId, contentLocation, fileName);
                }
                else
                {
                    MessageBox.Show(Labels.WindowsLiveLogin + "\n" + Labels.InvalidResponse);
                    WindowsLiveLoginProgressBar.IsIndeterminate = false;
                    WindowsLiveLoginCover.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void webBrowserWLLogin_Navigated(object sender, NavigationEventArgs e)
        {
            // Each completed navigation shows the login browser, so the first sign-in page becomes
            // visible as soon as it loads.
            WindowsLiveLoginProgressBar.IsIndeterminate = false;
            webBrowserWLLogin.Visibility = Visibility.Visible;
        }

        private void webBrowserWLLogin_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // Failures are reported only while the cover is visible. A failure after the user
            // cancelled, or after the callback closed the cover, stays silent.
            if (WindowsLiveLoginCover.Visibility == Visibility.Visible)
            {
                WindowsLiveLoginProgressBar.IsIndeterminate = false;
                MessageBox.Show(Labels.WindowsLiveLogin + "\n" + Labels.FailedToConnect);
                WindowsLiveLoginCover.Visibility = Visibility.Collapsed;
            }
        }

        private void windowsLiveCancel_Tap(object sender, GestureEventArgs e)
        {
            WindowsLiveLoginProgressBar.IsIndeterminate = false;
            WindowsLiveLoginCover.Visibility = Visibility.Collapsed;
            // The login browser keeps its page. The next save starts a fresh navigation.
            ShowAddressPanel(false);
        }

        public void WindowsLiveSuccess(object sender, WindowsLiveEventArgs e)
        {
            // Only the toast is posted to the UI thread. The counters and the unsubscribing below
            // run on the raising thread.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.DownloadSkydriveFinished();
            });
            
            // Statistics tracking..
            App.AppSettings.ds_TotalSkydriveDataUsed += (long)Math.Ceiling(e.ContentLength / 1024d);
            // The line above rounds content length up to whole kilobytes (1500 bytes → 2). This
            // line rounds transferred bytes down by integer division (1500 → 1).
            App.AppSettings.ds_ContentServerSkydriveDataSent += e.DataTransfered / 1024L;

            // The cast expects the sender to be the service created in
            // webBrowserWLLogin_Navigating. Detaching both handlers means that one-shot service
            // raises nothing further to the page.
            Nokia.Browsing.Services.Controls.Elvelix.WindowsLive windowsLive = (Nokia.Browsing.Services.Controls.Elvelix.WindowsLive)sender;
            windowsLive.Success -= WindowsLiveSuccess;
            windowsLive.Failed -= WindowsLiveFailed;
        }

        public void DownloadSkydriveFinished()
        {
            // Clears any toast still showing, hides its image, detaches tap handlers and kills the
            // timer. MessageSlideIn then starts a fresh 8-second timer for the new message.
            this.resetToastState();
            ToastMessageMessage.Text = Labels.SkydriveDownloadFinishedMessage;
            this.MessageSlideIn(ToastMessagePopup);
        }

        private void showDownloadStartingToast()
        {
            // No reset here. MessageSlideIn's startNewToastTimer kills any earlier timer, so only
            // the latest toast's timer runs.
            ToastMessageMessage.Text = Labels.SkydriveDownloadStartedMessage;
            this.MessageSlideIn(ToastMessagePopup);
        }

        private void startNewToastTimer(int seconds = 8)
        {
            // Kills any earlier timer first. Its tick calls resetToastState, which stops and nulls
            // this timer, so each timer fires once.
            this.killToastTimer();
            this.toastTimer = new DispatcherTimer();
            this.toastTimer.Interval = TimeSpan.FromSeconds(seconds);
            this.toastTimer.Tick += ToastMessage_Tick;
            this.toastTimer.Start();
        }

        private void resetToastState(bool resetHandlers = true)
        {
            // A non-null toastTimer means a toast is on screen, so it is slid out only then. A
            // reset with nothing showing runs no animation.
            if (this.toastTimer != null)
            {
                this.MessageSlideOut(ToastMessagePopup);
            }

            this.ToastMessageImage.Visibility = Visibility.Collapsed;

            if (resetHandlers)
            {
                // Removing a handler that is not attached does nothing, so both are removed
                // without checking which one was added.
                this.ToastMessagePopup.Tap -= ImageDownloadToast_Tap;
                this.ToastMessagePopup.Tap -= rssFoundToast_Tap;
            }

            this.killToastTimer();
        }
        
        private void killToastTimer()
        {
            if (this.toastTimer != null)
            {
                this.toastTimer.Stop();
                this.toastTimer = null;
            }
        }

        private void ToastMessage_Click(object sender, EventArgs e)
        {
            // Passing false keeps the tap handlers attached when the message itself is clicked.
            this.resetToastState(false);
        }

        private void ToastMessage_Tick(object sender, EventArgs e)
        {
            this.resetToastState();
        }

        public void WindowsLiveFailed(object sender, WindowsLiveEventArgs e)
        {
            // The failure message is posted to the UI thread. The counter updates and handler
            // removal mirror WindowsLiveSuccess.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                MessageBox.Show(Labels.CloudTransferFailed);
            });

            // Statistics tracking..
            App.AppSettings.ds_TotalSkydriveDataUsed += (long)Math.Ceiling(e.ContentLength / 1024d);
            App.AppSettings.ds_ContentServerSkydriveDataSent += e.DataTransfered / 1024L;

            Nokia.Browsing.Services.Controls.Elvelix.WindowsLive windowsLive = (Nokia.Browsing.Services.Controls.Elvelix.WindowsLive)sender;
            windowsLive.Success -= WindowsLiveSuccess;
            windowsLive.Failed -= WindowsLiveFailed;
        }

        private void MessageSlideIn(FrameworkElement element)
        {
            // Slides the popup to ActualHeight + 32 and the content panel to ActualHeight − 1 over
            // 300 ms, then arms the toast timer. With ActualHeight 0, the content target is −1,
            // the skip value, so the content panel stays put.
            this.CreateSlideAnimation(0, element.ActualHeight + 32, element, 0, element.ActualHeight - 1).Begin();
            this.startNewToastTimer();
        }

        private void MessageSlideOut(FrameworkElement element)
        {
            // Returns both the popup and the content panel to offset 0.
            this.CreateSlideAnimation(element.ActualHeight + 32, 0, element, element.ActualHeight - 1, 0).Begin();
        }

        private Storyboard CreateSlideAnimation( double from, double to,
            FrameworkElement element, double contentPanelFrom = -1, double contentPanelTo = -1, Action callback = null)
        {
            // The translate animation starts from the transform's current Y, not from `from`, so
            // an interrupted slide continues from where it is. `from` feeds only the opacity
            // storyboard below.
            Offset offset = WebBrowserPage.GetVerticalOffset(element);
            var trans = offset.Transform;
            WebBrowserPage.Animate(trans, trans.Y, to, TranslateTransform.YProperty, 300, 0, new SineEase() { EasingMode = EasingMode.EaseOut }, callback);

            // −1 is the default meaning "leave the content panel alone". MessageSlideOut passes 0,
            // which does move it back.
            if(contentPanelTo != -1)
            {
                Offset contentPanelOffset = WebBrowserPage.GetVerticalOffset(this.ContentPanel);
                var contentPanelTrans = contentPanelOffset.Transform;
                WebBrowserPage.Animate(contentPanelTrans, contentPanelTrans.Y, contentPanelTo, TranslateTransform.YProperty, 300, 0, new SineEase() { EasingMode = EasingMode.EaseOut }, callback);
            }

            // This storyboard is returned unstarted and animates Opacity from `from` to `to` over
            // one second. The caller begins it, while the translate animations above have already
            // started.
            Storyboard storyboard = new Storyboard();
            var animation = new DoubleAnimation();
            animation.From = from;
            animation.To = to;
            animation.Duration = new Duration(TimeSpan.FromSeconds(1));
            storyboard.Children.Add(animation);
            Storyboard.SetTarget( animation, element );
            Storyboard.SetTargetProperty( animation, new PropertyPath("Opacity") );

            return storyboard;
        }

        public static Offset GetVerticalOffset(UIElement uie)
        {
            // Any other RenderTransform is replaced by a new TranslateTransform at Y 0, and later
            // calls reuse that one. Value is a snapshot of Y at the time of the call.
            TranslateTransform trans = uie.RenderTransform as TranslateTransform;
            if (trans == null)
            {
                trans = new TranslateTransform() { Y = 0 };
                uie.RenderTransform = trans;
            }

            return new Offset() { Transform = trans, Value = trans.Y };
        }

        public static void Animate(TranslateTransform trans, double from, double to, object propertyPath,
                          int duration, int startTime, IEasingFunction easing = null, Action completed = null)
        {
            // When no easing is given, a default SineEase is used.
            if (easing == null)
            {
                easing = new SineEase();
            }

            var animation = new DoubleAnimation()
            {
                To = to,
                From = from,
                EasingFunction = easing,
                Duration = TimeSpan.FromMilliseconds(duration)
            };

            Storyboard.SetTarget(animation, trans);
            Storyboard.SetTargetProperty(animation, new PropertyPath(propertyPath));

            var storyboard = new Storyboard();
            // startTime delays the start in milliseconds. The storyboard begins at once and is not
            // returned, so callers cannot stop it.
            storyboard.BeginTime = TimeSpan.FromMilliseconds(startTime);

            if (completed != null)
            {
                // The completed callback runs once, when this storyboard finishes.
                storyboard.Completed += (s, e) => completed();
            }

            storyboard.Children.Add(animation);
            storyboard.Begin();
        }

        #region Open/Close Address Panel
        
        private void HideAddressPanel()
        {
            this.UniversalBar.DropUniversalBar();
        }

        private void ShowAddressPanel(bool focusUrl = false)
        {
            // Does nothing while the tab view is shown.
            if (!this.viewingTabs)
            {
                this.UniversalBar.ToEntryBarViewable( focusUrl );
            }

        }

        #endregion

        #region PopupHelpers

        private void ShowPopupPanel(string type)
        {
            // Each of the five panels is made visible only when type matches it. An unknown type
            // hides all five but still shows the Popups container. The auth and prompt panels
            // clear their inputs, and the bad-certificate panel scrolls to the top and adds the
            // blackout.
            if (type == "auth")
            {
                BasicAuthPanel.Visibility = Visibility.Visible;
                BasicAuthUname.Text = string.Empty;
                BasicAuthPass.Password = string.Empty;
            }
            else
            {
                BasicAuthPanel.Visibility = Visibility.Collapsed;
            }

            if (type == "prompt")
            {
                PopupPromptPanel.Visibility = Visibility.Visible;
                PromptTextBox.Text = string.Empty;
            }
            else
            {
                PopupPromptPanel.Visibility = Visibility.Collapsed;
            }

            if (type == "confirm")
            {
                PopupConfirmPanel.Visibility = Visibility.Visible;
            }
            else
            {
                PopupConfirmPanel.Visibility = Visibility.Collapsed;
            }

            if (type == "alert")
            {
                PopupAlertPanel.Visibility = Visibility.Visible;
            }
            else
            {
                PopupAlertPanel.Visibility = Visibility.Collapsed;
            }

            if (type == "confirmBadCertificate")
            {
                PopupConfirmBadCertificatePanel.Visibility = Visibility.Visible;
                PopupConfirmBadCertificatePanel.ScrollToVerticalOffset(0);
                PopupBlackout.Visibility = Visibility.Visible;
            }
            else
            {
                PopupConfirmBadCertificatePanel.Visibility = Visibility.Collapsed;
                PopupBlackout.Visibility = Visibility.Collapsed;
            }

            Popups.Visibility = Visibility.Visible;
            UrlProgressBar_Hide();
        }

        private void HidePopupPanel()
        {
            // Only the container is hidden. Each panel keeps its visibility until the next
            // ShowPopupPanel call.
            Popups.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Application Bar

        private void ApplicationBar_TranslatePage_Click(object sender, EventArgs e)
        {
            this.UniversalBar.ToEntryBarViewable( false );

            int pageId = Convert.ToInt32((PhoneApplicationService.Current.State)["CurrentProxyWindowId"]);
            string link = App.ProxyWindow.GetActiveTabState().ContentLocation; 

            HideAddressPanel();

            // Restores the opacity and hides the progress left by an earlier translate request,
            // showing the language list again.
            TranslatePanel.Opacity = 1;
            TranslateProgress.Visibility = Visibility.Collapsed;

            TranslateLanguageList.Visibility = Visibility.Visible;
            TranslatePanel.Visibility = Visibility.Visible;
        }

        private void TranslateLanguageList_Tap(object sender, GestureEventArgs e)
        {
            TextBlock item = TranslateItemsListbox.SelectedItem as TextBlock;

            // A tap outside any item leaves no selected TextBlock. That closes the panel and
            // clears the translate flag.
            if (item == null)
            {
                TranslatePanel.Visibility = Visibility.Collapsed;
                isTranslateRequest = false;
            }
            else
            {
                AnalyticsUtils.LogEvent("Page Translated", null);

                int pageId = Convert.ToInt32((PhoneApplicationService.Current.State)["CurrentProxyWindowId"]);
                string link = App.ProxyWindow.GetActiveTabState().ContentLocation;

                // Example: "page?x=1" with tag "fr" and culture "en-US" becomes
                // "page?x=1&wasp-translate=auto-fr&wasp-lang=en-US". Without a '?', the parameter
                // starts the query instead. Contains on a char comes from System.Linq.
                if (link.Contains('?'))
                    link = link + "&wasp-translate=auto-";
                else
                    link = link + "?wasp-translate=auto-";


                link = link + (string)item.Tag;
                link = link + "&wasp-lang=" + CultureInfo.CurrentCulture.Name;

                // The dimmed panel with progress stays up while the proxy window loads the
                // translated page.
                TranslatePanel.Opacity = 0.8;

                TranslateLanguageList.Visibility = Visibility.Collapsed;
                TranslateProgress.Visibility = Visibility.Visible;

                App.ProxyWindow.Navigate(new Uri(link));
                isTranslateRequest = true;
                ShowAddressPanel(false);
                OpenFullScreen();
                ContentPanel.Margin = new Thickness(0, 0, 0, 30);
            }

            // Clearing the selection makes the next tap read a fresh choice, so a tap outside an
            // item is not taken as the previous language.
            TranslateItemsListbox.SelectedItem = null;
        }

        #endregion

        private void ErrorSearchTextBlock_Tap(object sender, GestureEventArgs e)
        {
            // Requires "CurrentPageErrorURL" in the application state, since the dictionary
            // indexer throws when the key is absent. The stored URL is appended as it is to a Bing
            // search query.
            WebBrowser_LoadPage("http://www.bing.com/search?q=" + PhoneApplicationService.Current.State["CurrentPageErrorURL"].ToString());
        }

        private void ErrorReloadTextBlock_Tap(object sender, GestureEventArgs e)
        {
            this.UniversalBar.ToEntryBarViewable( false );
            // Reloads the same stored error URL directly, with the entry bar shown.
            WebBrowser_LoadPage(PhoneApplicationService.Current.State["CurrentPageErrorURL"].ToString());
        }
    }
}
