/*
 * Plays the video named by the "videourl" query value in a WebBrowser that stays hidden behind a
 * spinning progress bar. OnNavigatedTo loads a black HTML page whose full-screen iframe points at
 * the escaped URL and whose onload calls window.external.Notify. The ScriptNotify handler then
 * starts a 250 ms timer, and its tick stops the bar's animation and shows the browser.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Windows.Threading;
using Elvelix.Resources;
using Elvelix.Utilities;

namespace Elvelix.Views
{
   public partial class PlayVideoBrowserPage : PhoneApplicationPage
   {
      /// <summary>
      /// Once the first arrival sets it, any later OnNavigatedTo on this instance just goes back.
      /// </summary>
      private bool attended;
      private DispatcherTimer timer;

      public PlayVideoBrowserPage()
      {
         this.InitializeComponent();

         // Create and hook up our timer for firing off our "loaded" instance of the timer
         this.timer = new DispatcherTimer();
         timer.Interval = TimeSpan.FromMilliseconds(250);
         timer.Tick += new EventHandler(this.timer_Tick);
      }

      protected override void OnNavigatedTo(NavigationEventArgs e)
      {
       //filter subsequent spikes of the user pressing back
       if (attended)
       {
          NavigationService.GoBack();
       }
       else
       {
         attended = true;
         this.PlayVideoBrowser.Visibility = Visibility.Collapsed;
         this.PlayVideoProgressBar.IsIndeterminate = true;

         // Without a videourl value nothing is loaded, so the browser stays hidden and the
         // progress bar keeps spinning.
         string playMe = "";
         if (NavigationContext.QueryString.TryGetValue("videourl", out playMe))
         {
            string src = "";
            src += "<!DOCTYPE html>\r\n";
            src += "<html>\r\n";
            src += "<head>\r\n";
            src += "</head>\r\n";
            src += "<body style=\"background-color: #000000;\">\r\n";
            src += "<iframe style=\"position:fixed;width:100%;height:100%;background-color: #000000;\"  id=\"ytplayer\" onload=\"window.external.Notify('loaded');\" frameborder=\"0\" src=\"" + EncodeAttributeValue(playMe) + "\"></iframe>\r\n";
            src += "</body>\r\n";
            src += "</html>\r\n"; 

            // Script must be enabled before NavigateToString, or the iframe's onload Notify never
            // fires and the browser is never shown.
            this.PlayVideoBrowser.IsScriptEnabled = true;
            this.PlayVideoBrowser.NavigateToString(src);
         }
       }
         base.OnNavigatedTo(e);
      }

      /// <summary>
      /// Ampersand is replaced first so the entities added after it are not escaped twice:
      /// a"b&amp;c becomes a&amp;quot;b&amp;amp;c, and null becomes an empty string.
      /// </summary>
      private static string EncodeAttributeValue(string value)
      {
         if (value == null) return string.Empty;
         return value.Replace("&", "&amp;")
                     .Replace("<", "&lt;")
                     .Replace(">", "&gt;")
                     .Replace("\"", "&quot;")
                     .Replace("'", "&#39;");
      }

      protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
      {
         this.PlayVideoBrowser.Visibility = Visibility.Collapsed;
         base.OnNavigatingFrom(e);
      }

      private void PlayVideoBrowser_ScriptNotify(object sender, NotifyEventArgs e)
      {
         this.timer.Start();
      }
      
      private void timer_Tick(object sender, EventArgs e)
      {
         // Stopping first means each notification shows the browser after a single tick.
         this.timer.Stop();

         this.Dispatcher.BeginInvoke(delegate()
         {
         this.PlayVideoProgressBar.IsIndeterminate = false;
         this.PlayVideoBrowser.Visibility = Visibility.Visible;
         });
      }
   }
}
