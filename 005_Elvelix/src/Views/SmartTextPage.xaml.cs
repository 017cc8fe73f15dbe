/*
 * Shows smart text results for the "text" query value in a pivot, with one item per service, each
 * filled the first time it is selected. A SmartText object is created on a forward arrival. Its
 * handlers are attached on arrival and detached on leaving, and a back arrival reattaches them to
 * the same object. Success fills the pivot item with a list of tiltable results, failure shows a
 * message, and tapping a result stores its URL in application state and returns to the previous
 * page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Elvelix.Resources;
using Nokia.Browsing.Services.Controls.Elvelix;
using System.Windows.Navigation;
using Nokia.InAppAnalytics;

namespace Elvelix.Views
{
    public partial class SmartTextPage : PhoneApplicationPage, IDisposable
    {
        /// <summary>
        /// Null until a forward arrival with a text value creates it; this page disposes it.
        /// </summary>
        private SmartText smartText;
        private string searchText;
        private int selectedPivotIndex;

        public SmartTextPage()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// The finalizer calls Dispose(false), so the SmartText object is not touched from the
        /// finalizer thread.
        /// </summary>
        ~SmartTextPage()
        {
            this.Dispose(false);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            string smartTextStr = string.Empty;
            if (this.NavigationContext.QueryString.TryGetValue("text", out smartTextStr))
            {
                // A back arrival keeps the earlier search and object, so only the handlers removed
                // in OnNavigatingFrom are added back.
                if (e.NavigationMode != NavigationMode.Back)
                {
                    this.SmartTextPivot.Title = Labels.SearchingFor + " " + smartTextStr.ToUpper(CultureInfo.CurrentCulture);

                    this.searchText = smartTextStr;
                    this.smartText = new SmartText(App.GetConnectionManager());
                    this.smartText.DeviceId = App.AppSettings.AcaDeviceId;
                    this.smartText.NwtServerTcp = new System.Net.DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspRequestPort);
                    this.smartText.Success += this.SmartTextSuccess;
                    this.smartText.Failed += this.SmartTextFailed;
                    this.smartText.ResultTapped += this.SmartTextResultTapped;
                }
                else if (this.smartText != null)
                {
                    this.smartText.Success += this.SmartTextSuccess;
                    this.smartText.Failed += this.SmartTextFailed;
                    this.smartText.ResultTapped += this.SmartTextResultTapped;
                }
            }
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);
            // Removing the handlers here pairs with re-adding them on back navigation, so each
            // handler stays subscribed once.
            if (this.smartText == null) return;
            this.smartText.Success -= this.SmartTextSuccess;
            this.smartText.Failed -= this.SmartTextFailed;
            this.smartText.ResultTapped -= this.SmartTextResultTapped;
        }

        /// <summary>
        /// Requires the smartText created in OnNavigatedTo; the progress bar spins until Success or
        /// Failed hides it.
        /// </summary>
        public void DoSmartText(string text, string service, FrameworkElement elem)
        {
            this.SmartTextProgressBar.IsIndeterminate = true;
            this.SmartTextProgressBar.Visibility = Visibility.Visible;

            // Start silent SmartText()
            this.smartText.Get(0, text, service, elem);
        }

        public void SmartTextSuccess(object sender, SmartTextEventArgs e)
        {
            // The update is posted to the UI dispatcher because the pivot item, list and progress
            // bar are UI elements.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.SmartTextProgressBar.Visibility = Visibility.Collapsed;
                // The reply size is added to the smart text usage counter in units of 1024.
                App.AppSettings.ds_TotalSmartTextDataUsed += e.ContentLength / 1024;

                // ContentPanel is expected to be the PivotItem handed to Get, and the result UI a
                // ListBox whose items each get tilt enabled.
                PivotItem p = e.ContentPanel as PivotItem;
                p.Content = e.UI;

                foreach (FrameworkElement fe in (p.Content as ListBox).Items)
                {
                    TiltEffect.SetIsTiltEnabled(fe, true);
                }
            });
        }

        public void SmartTextFailed(object sender, SmartTextEventArgs e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.SmartTextProgressBar.Visibility = Visibility.Collapsed;
                // A failure leaves the pivot item's content null, so selecting that item again
                // after another one retries the request.
                App.AppSettings.ds_TotalSmartTextDataUsed += e.ContentLength / 1024;

                MessageBox.Show(Labels.SmartTextFailed);
            });
        }

        private void Pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Pivot pivot = sender as Pivot;
            PivotItem selectedItem = pivot.SelectedItem as PivotItem;
            this.selectedPivotIndex = pivot.SelectedIndex;

            // Null content means there is no successful result yet; the item's Tag names the
            // service to query.
            if (selectedItem.Content == null)
            {
                this.DoSmartText(this.searchText, selectedItem.Tag.ToString(), selectedItem);
            }
        }

        public void SmartTextResultTapped(object sender, SmartTextEventArgs e)
        {
            // The tapped result's StackPanel carries its URL in Tag, which the previous page can
            // read from state under SmartText_URL.
            StackPanel p = sender as StackPanel;

            // Place URL as a state object and return back to previous page
            (PhoneApplicationService.Current.State as IDictionary<string, object>)["SmartText_URL"] = p.Tag;
            this.NavigationService.GoBack();
        }

        #region IDisposable Members

        /// <summary>
        /// Dispose() calls Dispose(true)
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Dispose(true) has already released smartText, so finalization is not needed.
            GC.SuppressFinalize(this);
        }

        /// <param name="disposing">Pass true to Managed dispose</param>
        protected virtual void Dispose(bool disposing)
        {
            // dispose-only, i.e. non-finalizable logic
            if (disposing)
            {
                if (this.smartText != null)
                {
                    this.smartText.Dispose();
                }
            }
        }

        #endregion
    }
}
