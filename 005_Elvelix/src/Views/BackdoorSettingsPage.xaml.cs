/*
 * Lets the user view and change internal app settings held in App.AppSettings. The page picks the
 * content delivery type, forces a start-page update on a worker thread, zeroes the data-usage
 * counters, and switches test-device registration through an UpdateManager. The constructor puts
 * the assembly file version in the title and preselects the picker entry whose key matches the
 * stored delivery type. A picker change is saved only after a manipulation gesture, so the
 * constructor's own selection never writes back. A test-device toggle flips the setting at once
 * and disables the button, and the UpdateManager callbacks then set the final value and re-enable
 * the button on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Linq;
using Nokia.Browsing.Services.Controls.Elvelix;
using System.Threading;
using Elvelix.Utilities;

namespace Elvelix.Views
{
    public partial class BackdoorSettingsPage : PhoneApplicationPage
    {
        /// <summary>
        /// Set true by the picker's ManipulationCompleted handler and cleared after one write-back,
        /// so only a change the user made updates AcaContentDeliveryType.
        /// </summary>
        private bool userSelectedAcaContentDeliveryType = false;

        /// <summary>
        /// Replaced with a fresh instance on every test-device toggle, so each request carries
        /// handlers that match the direction of that toggle.
        /// </summary>
        private UpdateManager updateManager;
        public BackdoorSettingsPage()
        {
            InitializeComponent();
            // First() throws if the executing assembly has no AssemblyFileVersionAttribute.
            PivotControl.Title = "Contoso Elvelix Backdoor - Version " + Assembly.GetExecutingAssembly().GetCustomAttributes(false).OfType<AssemblyFileVersionAttribute>().First().Version;

            ACAContentDeliveryTypePicker.ItemsSource = App.AppSettings.ACA_CONTENT_DELIVERY_TYPE_DICTONARY;
            // index counts the enumeration position of the same dictionary bound as ItemsSource,
            // so it lines up with the picker's items; if the stored type is the second key,
            // SelectedIndex becomes 1, and if no key matches, the picker keeps its default
            // selection.
            int index = 0;
            foreach (KeyValuePair<string, string> pair in App.AppSettings.ACA_CONTENT_DELIVERY_TYPE_DICTONARY)
            {
                if (App.AppSettings.AcaContentDeliveryType.Equals(pair.Key))
                {
                    ACAContentDeliveryTypePicker.SelectedIndex = index;
                    break;
                }
                index++;
            }
            TestDeviceButton.Content = App.AppSettings.IsTestDevice ? "Unregister test device" : "Register test device";
        }

        /// <summary>
        /// Runs on any departure from the page, including back navigation, so edits take effect
        /// without a save step: proxy settings are refreshed, then the magazine blacklist gets a
        /// TCP endpoint built from the current host name and request port.
        /// </summary>
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            App.updateProxyWindowsSettings(true);

            App.AppSettings.magazineDomainBlackList.NwtServerTcp = new DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspRequestPort);
            base.OnNavigatingFrom(e);

        }

        /// <summary>
        /// Acts only when a gesture came before the change; the selected item is the KeyValuePair
        /// from the bound dictionary, so the matching pair's key is stored, and the flag is cleared
        /// so the next change is ignored unless another gesture sets it.
        /// </summary>
        private void ImageQualityPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
           
                if (userSelectedAcaContentDeliveryType)
                {

                    foreach (KeyValuePair<string, string> pair in App.AppSettings.ACA_CONTENT_DELIVERY_TYPE_DICTONARY)
                    {
                        if (ACAContentDeliveryTypePicker.SelectedItem.Equals(pair))
                        {
                            App.AppSettings.AcaContentDeliveryType = pair.Key;
                            break;
                        }
                    }

                    userSelectedAcaContentDeliveryType = false;

                }
        }

        private void ImageQualityPicker_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            userSelectedAcaContentDeliveryType = true;
        }

        void StartpageDownloadSize()
        {
            OTAStartpageSize.Text = App.AppSettings.OTAStartpageSize.ToString(); 
            
        }

        /// <summary>
        /// The stored size is set to -1 in both the UI and settings, and a new StartpageUpdater is
        /// run on its own thread so the UI thread is not blocked; the button is disabled and
        /// nothing in this page turns it back on.
        /// </summary>
        private void OTAForceUpdate_Click(object sender, RoutedEventArgs e)
        {
            OTAStartpageSize.Text = "-1";
            App.AppSettings.OTAStartpageSize = -1;
            App.AppSettings.startpageUpdate = new StartpageUpdater();
            Thread update_thread = new Thread(new ThreadStart(App.AppSettings.startpageUpdate.updateStartpage));
            update_thread.Start();

            // Marked "started" as soon as the thread is launched, without waiting for the update
            // to progress.
            App.AppSettings.OTAStartpageState = "started";
            OTAStartpageState.Text = "started";
            OTAForceUpdate.IsEnabled = false;
            
        }

        /// <summary>
        /// Zeroes every per-feature data counter in settings; no control on this page is refreshed
        /// afterwards.
        /// </summary>
        private void DataReset_Click(object sender, RoutedEventArgs e)
        {
            App.AppSettings.ds_ContentServerCellularDataSent = 0;
            App.AppSettings.ds_ContentServerWifiDataSent = 0;
            App.AppSettings.ds_TotalCellularDataUsed = 0;
            App.AppSettings.ds_TotalSkydriveDataUsed = 0;
            App.AppSettings.ds_TotalSmartTextDataUsed = 0;
            App.AppSettings.ds_TotalTranslateDataUsed = 0;
            App.AppSettings.ds_TotalWifiDataUsed = 0;
            App.AppSettings.ds_TotalMagazineDataUsed = 0;
            App.AppSettings.ds_TotalImageDownloadDataUsed = 0;
        }

        private void TestDevice_Clicked(object sender, EventArgs e)
        {
            // Flipped before the request so the handler choice below and the SetAsTestDevice
            // argument express the requested state; the callbacks later write the real outcome,
            // for example a failed registration puts it back to false.
            App.AppSettings.IsTestDevice = !App.AppSettings.IsTestDevice;

            if (updateManager != null)
            {
                updateManager = null;
            }
            updateManager = new UpdateManager();
            updateManager.NwtServerTcp = new DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspRequestPort);
            updateManager.NwtServerSsl = new DnsEndPoint(App.AppSettings.WaspHostName, App.AppSettings.WaspSecureRequestPort);
            updateManager.DeviceId = App.AppSettings.AcaDeviceId;

            if (App.AppSettings.IsTestDevice)
            {
                updateManager.TestDeviceRegisterSuccess += TestDeviceRegisterSuccessEvent;
                updateManager.TestDeviceRegisterFailed += TestDeviceRegisterFailEvent;
            }
            else
            {
                updateManager.TestDeviceRegisterSuccess += TestDeviceUnregisterSuccessEvent;
                updateManager.TestDeviceRegisterFailed += TestDeviceUnregisterFailEvent;
            }
            // The user agent is rebuilt from the assembly file version before the registration
            // request is sent.
            string version = Assembly.GetExecutingAssembly().GetCustomAttributes(false).OfType<AssemblyFileVersionAttribute>().First().Version;
            UserAgentString.Instance.Make(version);

            updateManager.SetAsTestDevice(App.AppSettings.IsTestDevice);
            // The status text is posted to the dispatcher, and the button stays disabled until a
            // callback calls ResetTestDeviceButton.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.TestDeviceMessage.Text = "Working...";
            });
            TestDeviceButton.IsEnabled = false;
        }

        /// <summary>
        /// The setting and control changes are posted through Dispatcher.BeginInvoke so they run on
        /// the UI thread whichever thread raises the event.
        /// </summary>
        private void TestDeviceRegisterSuccessEvent(object sender, UpdateManagerEventArgs e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                App.AppSettings.IsTestDevice = true;
                this.TestDeviceMessage.Text = "Successfully registered";
                this.ResetTestDeviceButton();
            });
        }

        /// <summary>
        /// A failed registration restores false straight away, outside the dispatcher, so the
        /// setting is correct before the UI text is updated.
        /// </summary>
        private void TestDeviceRegisterFailEvent(object sender, UpdateManagerEventArgs e)
        {
            App.AppSettings.IsTestDevice = false;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.TestDeviceMessage.Text = "Registration failed";
                this.ResetTestDeviceButton();
            });
        }

        private void TestDeviceUnregisterSuccessEvent(object sender, UpdateManagerEventArgs e)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                App.AppSettings.IsTestDevice = false;
                this.TestDeviceMessage.Text = "Successfully unregistered";
                this.ResetTestDeviceButton();
            });
        }

        /// <summary>
        /// A failed unregistration restores true, the state that held before the toggle.
        /// </summary>
        private void TestDeviceUnregisterFailEvent(object sender, UpdateManagerEventArgs e)
        {
            App.AppSettings.IsTestDevice = true;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                this.TestDeviceMessage.Text = "Ahhhh!! Oh god it BURNS! Why? WHY WAS I PROGRAMED TO FEEL PAIN?";
                this.ResetTestDeviceButton();
            });
        }

        /// <summary>
        /// The label is derived from the current setting: a registered device is offered
        /// "Unregister" and vice versa; the button disabled in TestDevice_Clicked is re-enabled
        /// here.
        /// </summary>
        private void ResetTestDeviceButton()
        {
            this.TestDeviceButton.Content = App.AppSettings.IsTestDevice ? "Unregister test device" : "Register test device";
            TestDeviceButton.IsEnabled = true;
        }

        private void DisplayMemCounter_Click(object sender, EventArgs e)
        {
            App.ToggleMemoryCounter();
        }
    }
}
