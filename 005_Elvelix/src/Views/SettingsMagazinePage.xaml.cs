/*
 * Shows two toggles wired by hand to the RSS toast and Wi-Fi precache settings. The constructor
 * copies the stored values into the toggles, each Click writes the toggle's new state back, and
 * arriving on the page reports its screen name to analytics.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

using Elvelix.Resources;
using Elvelix.Utilities;

namespace Elvelix.Views
{
    public partial class SettingsMagazinePage : PhoneApplicationPage
    {
        public SettingsMagazinePage()
        {
            InitializeComponent();

            // The toggles show the stored settings their names stand for; a tap saves the new value.
            EnableRssToastToggle.IsChecked = App.AppSettings.EnableRssToast;
            EnableRssWifiPrecacheToggle.IsChecked = App.AppSettings.EnableRssWifiPrecache;
        }

        private void EnableRssToastToggle_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing it to true stores false for both the
            // unchecked and the indeterminate state.
            App.AppSettings.EnableRssToast = (EnableRssToastToggle.IsChecked == true);
        }

        private void EnableRssWifiPrecacheToggle_Click(object sender, RoutedEventArgs e)
        {
            App.AppSettings.EnableRssWifiPrecache = (EnableRssWifiPrecacheToggle.IsChecked == true);
        }

       protected override void OnNavigatedTo(NavigationEventArgs e)
       {
           base.OnNavigatedTo(e);
            AnalyticsUtils.UpdateCurrentScreen("Magazine settings");

       }

        private void PhoneMagSettingsPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
        }
    }
}
