/*
 * Shows the policy page in a WebBrowser laid over the page grid when the privacy text is tapped,
 * and makes the back key close that browser before it leaves the page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;

using Elvelix.Resources;

namespace Elvelix.Views
{
    public partial class TermsAndPrivacyPage : PhoneApplicationPage
    {
        WebBrowser webBrowser;
        private bool isWebBrowserPanelOpen = false;

        public TermsAndPrivacyPage()
        {
            InitializeComponent();
        }

        private void PrivacyPolicyTextBlock_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // The browser is built and navigated only on the first tap; later taps just unhide it
            // and keep the page it already loaded.
            if (webBrowser == null)
            {
                webBrowser = new WebBrowser();
                // The negative top margin lifts the browser 150 pixels over the content above it.
                webBrowser.Margin = new Thickness(0, -150, 0, 0);
                PageGrid.Children.Add(webBrowser);
                webBrowser.Navigate(new Uri("http://www.vendor.example/policy/", UriKind.Absolute));
            }
            else
            {
                webBrowser.Visibility = Visibility.Visible;
            }
            isWebBrowserPanelOpen = true;
        }

        private void PhoneApplicationPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (isWebBrowserPanelOpen)
            {
                webBrowser.Visibility = Visibility.Collapsed;
                isWebBrowserPanelOpen = false;
                // Cancelling keeps the page open; the next back press, with the panel closed,
                // leaves the page as usual.
                e.Cancel = true;
            }
        }
    }
}
