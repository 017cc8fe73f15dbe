/*
 * A settings menu page that shows the current image-quality choice and sends each tapped entry to
 * its own sub-page or to the feedback launcher. The constructor loads the XAML and binds the named
 * controls before it subscribes to Loaded, so ImageCurrentSettingTextBlock already exists when the
 * Loaded handler writes to it. The current screen is reported to analytics on each navigation to
 * the page.
 */
using System;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Notification;
using Elvelix.Resources;
using Elvelix.Utilities;

namespace Elvelix
{
    public class SettingsPage : PhoneApplicationPage
    {
        bool userSelectedImageQuality = false;

        internal System.Windows.Controls.Grid LayoutRoot;
        internal Microsoft.Phone.Controls.Pivot SettingsPagePivot;
        internal System.Windows.Controls.ListBox SettingsListBox;
        internal System.Windows.Controls.TextBlock ImageSettingsTextBlock;
        internal System.Windows.Controls.TextBlock ImageCurrentSettingTextBlock;
        internal System.Windows.Controls.TextBlock MagazineSettingsTextBlock;
        internal System.Windows.Controls.TextBlock PrivacyTextBlock;
        internal System.Windows.Controls.TextBlock AboutTextBlock;
        /// <summary>
        /// Guards InitializeComponent so the XAML is loaded and the controls are bound at most once
        /// per instance.
        /// </summary>
        private bool _contentLoaded;

        public SettingsPage()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(SettingsPage_Loaded);
    
        }
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            AnalyticsUtils.UpdateCurrentScreen("SettingsPage");
        }

        private void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Reading the setting on Loaded rather than in the constructor lets the text refresh
            // when the page re-enters the visual tree, such as on return from the image settings
            // page. The stored AcaImageQuality value must be a key of IMAGE_QUALITY_DICTONARY for
            // the lookup to succeed.
            ImageCurrentSettingTextBlock.Text = App.AppSettings.IMAGE_QUALITY_DICTONARY[App.AppSettings.AcaImageQuality];
        }

        private void PhoneSettingsPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {

        }

        /// <summary>
        /// Each tap handler navigates to an app-relative XAML path, which must match where that
        /// page file lives or navigation fails.
        /// </summary>
        private void AboutTextBlock_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Views/AboutPage.xaml", UriKind.Relative));
        }

        private void ImageSettingsTextBlock_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Views/SettingsImagePage.xaml", UriKind.Relative));
        }

        private void MagazineSettingsTextBlock_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Views/SettingsMagazinePage.xaml", UriKind.Relative));
        }

        private void PrivacyTextBlock_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/Views/SettingsPrivacyPage.xaml", UriKind.Relative));
        }

        private void FeedbackTextBlock_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            App.LaunchFeedback();
        }

        /// <summary>
        /// Loads the XAML and then looks up each named element; FindName returns null for a name
        /// absent from the markup, and casting null leaves that field null.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new Uri("/Elvelix;component/Views/SettingsPage.xaml", UriKind.Relative));
            LayoutRoot = ((System.Windows.Controls.Grid)(this.FindName("LayoutRoot")));
            SettingsPagePivot = ((Microsoft.Phone.Controls.Pivot)(this.FindName("SettingsPagePivot")));
            SettingsListBox = ((System.Windows.Controls.ListBox)(this.FindName("SettingsListBox")));
            ImageSettingsTextBlock = ((System.Windows.Controls.TextBlock)(this.FindName("ImageSettingsTextBlock")));
            ImageCurrentSettingTextBlock = ((System.Windows.Controls.TextBlock)(this.FindName("ImageCurrentSettingTextBlock")));
            MagazineSettingsTextBlock = ((System.Windows.Controls.TextBlock)(this.FindName("MagazineSettingsTextBlock")));
            PrivacyTextBlock = ((System.Windows.Controls.TextBlock)(this.FindName("PrivacyTextBlock")));
            AboutTextBlock = ((System.Windows.Controls.TextBlock)(this.FindName("AboutTextBlock")));
        }
    }
}
