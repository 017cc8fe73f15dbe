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
        }

       protected override void OnNavigatedTo(NavigationEventArgs e)
       {
           base.OnNavigatedTo(e);
            AnalyticsUtils.UpdateCurrentScreen("Magazine settings");

       }

        /// <summary>
        /// Left empty; the page still needs this handler because the XAML names it.
        /// </summary>
        private void PhoneMagSettingsPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
        }
    }
}
