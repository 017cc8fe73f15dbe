using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using Microsoft.Phone.Controls;
using Elvelix.Resources;
using Elvelix.Utilities;

namespace Elvelix.Views
{
    /// <summary>
    /// Data savings page which allows users to view and clear storage savings
    /// </summary>
    public partial class DataSavingsAdvancedPage : PhoneApplicationPage
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DataSavingsAdvancedPage()
        {
            // Initialize app bar
            ApplicationBar = new Microsoft.Phone.Shell.ApplicationBar();

            ApplicationBar.IsVisible = true;
            ApplicationBar.IsMenuEnabled = true;
            // Minimized mode shows only the ellipsis bar; the clear entry lives in the menu, which
            // IsMenuEnabled keeps reachable.
            ApplicationBar.Mode = Microsoft.Phone.Shell.ApplicationBarMode.Minimized;
            
            ApplicationBar.BackgroundColor = (System.Windows.Media.Color)this.Resources["PhoneChromeColor"];

            // Add menu items
            Microsoft.Phone.Shell.ApplicationBarMenuItem item = new Microsoft.Phone.Shell.ApplicationBarMenuItem();
            item.Text = Labels.DataSavingsClearAppBarButtonLabel;            
            item.Click += new System.EventHandler(this.ClearDataButton_Click);

            ApplicationBar.MenuItems.Add(item);
        
            // The app bar is built before InitializeComponent, so the PhoneChromeColor lookup
            // above goes through this page's Resources before the XAML has loaded.
            InitializeComponent();
        }

        /// <summary>
        /// Update data usage amounts
        /// </summary>
        /// <param name="e"></param>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Values are refilled on every navigation to the page, so totals changed while away
            // are shown on return.
            FillUsageDataValues();
            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Fill up the codes values with latest data
        /// </summary>
        private void FillUsageDataValues()
        {
            // The browsing total covers cellular plus Wi-Fi only; the five service counters are
            // summed separately below, so the two totals never overlap.
            long totalBrowsingDataUsed = App.AppSettings.ds_TotalCellularDataUsed + App.AppSettings.ds_TotalWifiDataUsed;

            DataUsageCellularData.Text = DataSavingsUtils.GetFormattedDataUsage(App.AppSettings.ds_TotalCellularDataUsed);
            DataUsageWifiData.Text = DataSavingsUtils.GetFormattedDataUsage(App.AppSettings.ds_TotalWifiDataUsed);

            // In-page search is shown from ds_TotalSmartTextDataUsed, so that counter belongs to
            // this sum and to the in-page search row below.
            long totalServicesDataUsed = App.AppSettings.ds_TotalSkydriveDataUsed + App.AppSettings.ds_TotalTranslateDataUsed + App.AppSettings.ds_TotalSmartTextDataUsed + App.AppSettings.ds_TotalMagazineDataUsed + App.AppSettings.ds_TotalImageDownloadDataUsed;

            DataUsageTotalBrowsingCount.Text = DataSavingsUtils.GetFormattedDataUsage(totalBrowsingDataUsed);            
            DataUsageTotalServicesCount.Text = DataSavingsUtils.GetFormattedDataUsage(totalServicesDataUsed);

            DataUsageTotalInPageSearchCount.Text = DataSavingsUtils.GetFormattedDataUsage(App.AppSettings.ds_TotalSmartTextDataUsed);            
            DataUsageSkydriveCount.Text = DataSavingsUtils.GetFormattedDataUsage(App.AppSettings.ds_TotalSkydriveDataUsed);
            DataUsageTranslateCount.Text = DataSavingsUtils.GetFormattedDataUsage(App.AppSettings.ds_TotalTranslateDataUsed);
            DataUsageMagazineCount.Text = DataSavingsUtils.GetFormattedDataUsage(App.AppSettings.ds_TotalMagazineDataUsed);
            DataUsageImageDownloadCount.Text = DataSavingsUtils.GetFormattedDataUsage(App.AppSettings.ds_TotalImageDownloadDataUsed);

        }

        /// <summary>
        /// Click event handler of the clear data button. 
        /// With this method we can remove all the savings data that we have stored already
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ClearDataButton_Click(object sender, System.EventArgs e)
        {
            // The display is refilled right after clearing because OnNavigatedTo does not run
            // again while the page stays open.
            DataSavingsUtils.ClearData();            
            FillUsageDataValues();
        }

        /// <summary>
        /// This event handler will be called whenever the user changes the orientation of the phone. 
        /// Based on this the margins of the page content are adjusted.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PhoneSettingsPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            // Only LandscapeRight gets a 40-pixel left inset on the grid, pivot and note;
            // LandscapeLeft and Portrait fall to the else branch and get zero, which is also the
            // XAML default.
            if (e.Orientation == PageOrientation.LandscapeRight)
            {
                DataUsageAdvancedGrid.Margin = new Thickness(40, 40, 0, 0);
                DataSavingAdvancedPagePivot.Margin = new Thickness(40, 0, 0, 0);
                // The note keeps its 280 top offset in both branches so it stays below the usage
                // list, which shares its cell in the pivot item's grid; only the left inset
                // changes.
                VideoNoteTextBlock.Margin = new Thickness(40, 280, 0, 0);
            }
            else
            {
                DataUsageAdvancedGrid.Margin = new Thickness(0, 40, 0, 0);
                DataSavingAdvancedPagePivot.Margin = new Thickness(0, 0, 0, 0);
                VideoNoteTextBlock.Margin = new Thickness(0, 280, 0, 0);
            }
        }

       

        /// <summary>
        /// Selection changes of the usage list need no action.
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event arguments</param>
        private void DataUsageAdvancedListbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
         
        }
    }
}
