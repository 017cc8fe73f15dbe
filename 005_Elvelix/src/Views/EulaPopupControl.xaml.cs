/*
 * User control that shows license terms with an accept button and a link that opens the privacy
 * policy in an embedded browser. Accepting raises EulaAccepted. The browser is created and
 * navigated on the first tap and afterwards only shown or hidden. IsWebBrowserPanelOpen and
 * HideWebBrowserPanel let the host close the policy view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;

namespace Elvelix.Views
{
    public partial class EulaPopupControl : UserControl
    {
        public delegate void UserRespondedEventHandler(Object sender, EventArgs e);

        public event UserRespondedEventHandler EulaAccepted;
        private Boolean isWebBrowserPanelOpen = false;
        private WebBrowser webBrowser;

        public EulaPopupControl()
        {
            InitializeComponent();
            
        }

        public Boolean IsWebBrowserPanelOpen
        {
            get { return isWebBrowserPanelOpen; }
            set { isWebBrowserPanelOpen = value; }
        }

        /// <summary>
        /// Expects the policy link to have been tapped once, since webBrowser is null until then.
        /// </summary>
        public void HideWebBrowserPanel()
        {
            this.webBrowser.Visibility = Visibility.Collapsed;
            this.isWebBrowserPanelOpen = false;
        }

        private void AcceptButton_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (this.EulaAccepted != null)
            {
                // Raised with null event args, so handlers must not use e.
                this.EulaAccepted(this, null);
            }
        }

        private void PrivacyPolicyLink_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Created only once; later taps just make the existing browser visible again, which
            // avoids a second load.
            if (this.webBrowser == null)
            {
                this.webBrowser = new WebBrowser();
                // The -760 top margin pulls the browser up over the content earlier in the stack
                // panel.
                this.webBrowser.Margin = new Thickness(0, -760, 0, 0);
                this.EulaStackPanel.Children.Add(this.webBrowser);
                this.webBrowser.Navigate(new Uri("http://www.contoso.example/global/privacy/privacy/policy/privacy-policy/", UriKind.Absolute));
            }
            else
            {
                this.webBrowser.Visibility = Visibility.Visible;
            }
            this.isWebBrowserPanelOpen = true;
        }

    }
}
