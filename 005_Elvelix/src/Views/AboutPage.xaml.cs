/*
 * Shows the app version on an About page and leads to the terms, improvement-program and support
 * content. The tips popup and the support web browser are kept in fields so the back key can close
 * whichever is open instead of leaving the page. The browser is created and navigated on the first
 * support tap only. After that it is hidden and shown again rather than rebuilt.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Elvelix.Model;
using Elvelix.Utilities;
using Resources = Elvelix.Resources.Labels;

namespace Elvelix.Views
{
    public partial class AboutPage : PhoneApplicationPage
    {
        /// <summary>
        /// A new popup and control are created on every tips tap and replace the previous ones.
        /// </summary>
        private Popup tipsPopup;
        private TipsPopupControl tipsPopupControl;

        /// <summary>
        /// The browser stays null until the first support tap creates it.
        /// </summary>
        private WebBrowser webBrowser = null;
        /// <summary>
        /// This is true while the support browser is shown, and the back-key handler reads it.
        /// </summary>
        private bool isWebBrowserPanelOpen = false;

        public AboutPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Events logged while this page is shown are tagged with "About".
            AnalyticsUtils.UpdateCurrentScreen("About");
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The version text is the label, a space, and the file version read from the running
            // assembly's AssemblyFileVersionAttribute.
            VersionTextBlock.Text = Elvelix.Resources.Labels.SettingsPageVersionLabel + " " + Assembly.GetExecutingAssembly().GetCustomAttributes(false).OfType<AssemblyFileVersionAttribute>().First().Version;
        }

        private void TermsAndPrivacyTextBlock_Tap(object sender, GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Views/TermsAndPrivacyPage.xaml", UriKind.Relative));
        }

        private void ImprovementProgramTextBlock_Tap(object sender, GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Views/ImprovementProgramPage.xaml", UriKind.Relative));
        }

        private void ShowTips_Tap(object sender, GestureEventArgs e)
        {
            // The system tray is hidden while the popup covers the page, and it is shown again
            // when the tips are dismissed.
            SystemTray.IsVisible = false;

            tipsPopup = new Popup();
            tipsPopup.Height = 800;
            tipsPopup.Width = 1920;
            tipsPopup.VerticalOffset = 0;
            tipsPopup.HorizontalOffset = 0;

            tipsPopupControl = new TipsPopupControl();
            tipsPopup.Child = tipsPopupControl;
            tipsPopup.IsOpen = true;

            // Dismissing the tips closes the popup and brings the system tray back.
            tipsPopupControl.DismissTips += delegate
            {
                SystemTray.IsVisible = true;
                tipsPopup.IsOpen = false;
            };
        }

        private void PhoneApplicationPage_BackKeyPress(object sender, CancelEventArgs e)
        {

            // if tips popup is opened close it
            if (this.tipsPopup != null && this.tipsPopup.IsOpen)
            {
                // Closing the popup cancels back navigation, so the page stays open.
                this.tipsPopup.IsOpen = false;
                e.Cancel = true;
            }

            // This check runs even after the popup branch, so one back press can close both the
            // popup and the browser.
            if (this.isWebBrowserPanelOpen)
            {
                // The browser is collapsed rather than removed, so the next support tap can show
                // it again with its page.
                this.webBrowser.Visibility = Visibility.Collapsed;
                this.isWebBrowserPanelOpen = false;
                e.Cancel = true;
            }
        }

        private void SupportTextBlock_Tap(object sender, GestureEventArgs e)
        {
            if (this.webBrowser == null)
            {
 
                this.webBrowser = new WebBrowser();
                // A negative top margin of 150 moves the browser up by that amount within the page
                // grid.
                this.webBrowser.Margin = new Thickness(0, -150, 0, 0);
                this.PageGrid.Children.Add(this.webBrowser);
                // Navigation happens only when the browser is created. Later taps show whatever
                // page it last held.
                this.webBrowser.Navigate(new Uri("http://support.example/browser", UriKind.Absolute));
            }
            else
            {
                this.webBrowser.Visibility = Visibility.Visible;
            }

            // The flag is set on both paths, so the next back press hides the browser.
            this.isWebBrowserPanelOpen = true;
        }
    }
}
