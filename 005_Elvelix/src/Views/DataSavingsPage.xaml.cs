/*
 * Shows what share of browsing data was saved and offers a menu command to clear the counters. The
 * application bar is built in code before InitializeComponent, with one menu item wired to
 * ClearDataButton_Click. Each time the page is reached, App.updateDataSavingsPercent recalculates
 * the percentage, and FillUsageDataValues then shows either the percentage or a no-data label.
 * Tapping the counter opens the advanced savings page, and the precache toggle marks visited
 * content for refresh.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Phone.Tasks;
using Elvelix.Resources;
using Elvelix.Utilities;
using Nokia.InAppAnalytics;
using Microsoft.Phone;
using Nokia.Browsing.Services.Controls.Elvelix;
using Microsoft.Phone.Info;
using NPSSurvey;

namespace Elvelix.Views
{
    public partial class DataSavingsPage : PhoneApplicationPage
    {
        public DataSavingsPage()
        {
            ApplicationBar = new ApplicationBar(); // Initialize ApplicationBar
            ApplicationBar.IsVisible = true;
            ApplicationBar.IsMenuEnabled = true;
            // Minimized mode shows the bar collapsed; the clear command lives in the menu rather
            // than as an icon button.
            ApplicationBar.Mode = Microsoft.Phone.Shell.ApplicationBarMode.Minimized;
            ApplicationBar.BackgroundColor = (Color)Resources["PhoneChromeColor"];
            ApplicationBarMenuItem ClearDataAppBarMenuItem = new ApplicationBarMenuItem();
            ClearDataAppBarMenuItem.Text = Labels.DataSavingsClearAppBarButtonLabel;
            ClearDataAppBarMenuItem.Click += new EventHandler(ClearDataButton_Click);
            ApplicationBar.MenuItems.Add(ClearDataAppBarMenuItem);
            // load UI
            InitializeComponent();


        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Recomputed before FillUsageDataValues reads ds_PecentSaved, so the display reflects
            // the latest counters.
            App.updateDataSavingsPercent();
            base.OnNavigatedTo(e);
            FillUsageDataValues();
            // Subscribed on every arrival at the page; extra subscriptions only set the same flag
            // again.
            this.EnableRssWifiPrecacheToggle.Click += this.DataSavingsTileToggle_Click;

        }

        private void PhoneSettingsPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            // Only LandscapeRight gets a 40-unit left inset on the grid, pivot and note; every
            // other orientation, LandscapeLeft included, resets the left margins to 0 while
            // keeping the grid's 40 top and the note's 20 bottom margins.
            if (e.Orientation == PageOrientation.LandscapeRight)
            {
                // Set margins on grid
                this.DataUsageGrid.Margin = new Thickness(40, 40, 0, 0);
                this.DataSavingPagePivot.Margin = new Thickness(40, 0, 0, 0);
                this.VideoNoteTextBlock.Margin = new Thickness(40, 0, 0, 20);

            }
            else
            {
                this.DataUsageGrid.Margin = new Thickness(0, 40, 0, 0);
                this.DataSavingPagePivot.Margin = new Thickness(0, 0, 0, 0);
                this.VideoNoteTextBlock.Margin = new Thickness(0, 0, 0, 20);
            }
        }

        private void FillUsageDataValues()
        {
            var data_sent_cellular = App.AppSettings.ds_TotalCellularDataUsed;
            var data_sent_wifi = App.AppSettings.ds_TotalWifiDataUsed;
            var data_sent_skydirve = App.AppSettings.ds_TotalSkydriveDataUsed;
            var data_sent_translator = App.AppSettings.ds_TotalTranslateDataUsed;
            var data_sent_smarttext = App.AppSettings.ds_TotalSmartTextDataUsed;
            var data_sent_magazine = App.AppSettings.ds_TotalMagazineDataUsed;
            var data_sent_image = App.AppSettings.ds_TotalImageDownloadDataUsed;


            // Visibility depends only on ds_PecentSaved: a value of 35 shows "35%" with its
            // caption and hides the no-data label, while 0 or less hides both and shows the
            // no-data label.
            if (App.AppSettings.ds_PecentSaved > 0)
            {
                String saved_text = App.AppSettings.ds_PecentSaved + "%";
                this.DataUsageSavedPercentage.Text = saved_text;
                this.DataUsageSavedPercentage.Visibility = Visibility.Visible;
                this.DataUsageSavedText.Visibility = Visibility.Visible;
                this.BrowsingTrafficNoDataLabel.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.DataUsageSavedPercentage.Visibility = Visibility.Collapsed;
                this.DataUsageSavedText.Visibility = Visibility.Collapsed;
                this.BrowsingTrafficNoDataLabel.Visibility = Visibility.Visible;
            }
        }

        private void ClearDataButton_Click(Object sender, EventArgs e)
        {
            // The labels are redrawn right after clearing so they reflect whatever ClearData
            // leaves in settings.
            DataSavingsUtils.ClearData();
            FillUsageDataValues();

        }

        private void Counter_Button_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            Uri targetUri = new Uri("/Views/DataSavingsAdvancedPage.xaml", UriKind.Relative);
            
            NavigationService.Navigate(targetUri);
        }

        private void DataUsageListbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        private void DataSavingsTileToggle_Click(object s, System.Windows.RoutedEventArgs e)
        {
            // This handler only raises the App-wide flag; the refresh itself happens wherever the
            // flag is read.
            App.visitedRequiresRefresh = true;
        }
    }

}
