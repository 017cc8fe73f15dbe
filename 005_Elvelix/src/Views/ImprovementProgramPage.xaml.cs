/*
 * Page describing the improvement program, with a link that shows more information online in an
 * embedded browser. The browser is created and navigated on the first tap and shown again on later
 * taps. While it is open, the back key hides it and cancels the back navigation instead of leaving
 * the page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Elvelix.Views
{
    public partial class ImprovementProgramPage : PhoneApplicationPage
    {
        private WebBrowser webBrowser;
        private Boolean isWebBrowserPanelOpen = false;

        public ImprovementProgramPage()
        {
            InitializeComponent();
        }

        private void MoreInformationOnline_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (this.webBrowser == null)
            {
                this.webBrowser = new WebBrowser();
                // The -150 top margin overlaps the browser onto the upper part of the page grid.
                this.webBrowser.Margin = new Thickness(0, -150, 0, 0);
                this.PageGrid.Children.Add(this.webBrowser);
                this.webBrowser.Navigate(new Uri("http://static.contoso.example/content/spin/privacyportal/us-en/Privacy%20details/PrivacyDetails9.html", UriKind.Absolute));
            }
            else
            {
                this.webBrowser.Visibility = Visibility.Visible;
            }
            this.isWebBrowserPanelOpen = true;
        }

        private void PhoneApplicationPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // When no browser panel is open, e.Cancel stays false and back navigation proceeds
            // normally.
            if (this.isWebBrowserPanelOpen)
            {
                this.webBrowser.Visibility = Visibility.Collapsed;
                this.isWebBrowserPanelOpen = false;
                e.Cancel = true;
            }
        }
    }
}
