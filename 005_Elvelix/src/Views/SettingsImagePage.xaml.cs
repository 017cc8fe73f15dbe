/*
 * Lets the user pick an image quality level from a dictionary that maps level keys to labels, and
 * stores the chosen key in the app settings. The constructor preselects the stored level. The
 * selection handler saves only when the flag is set, and only a touch on the picker sets it, so
 * the constructor's own preselection is never written back.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

using Elvelix.Resources;
using Elvelix.Utilities;

namespace Elvelix.Views
{
    public partial class SettingsImagePage : PhoneApplicationPage
    {
        /// <summary>
        /// Set by ManipulationCompleted and cleared after each selection change the handler acts
        /// on.
        /// </summary>
        bool userSelectedImageQuality = false;

        public SettingsImagePage()
        {
            InitializeComponent();

            // Populate image quality list
            this.ImageQualityPicker.ItemsSource = App.AppSettings.IMAGE_QUALITY_DICTONARY;
            // Position of the stored key in the dictionary's enumeration order; a match on the
            // third pair gives index 2, and with no match nothing is preselected.
            int index = 0;
            foreach (KeyValuePair<int, string> pair in App.AppSettings.IMAGE_QUALITY_DICTONARY)
            {
               if (App.AppSettings.AcaImageQuality.Equals(pair.Key))
               {
                  this.ImageQualityPicker.SelectedIndex = index;
                  break;
               }
               index++;
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
           base.OnNavigatedTo(e);
            AnalyticsUtils.UpdateCurrentScreen("Image quality settings");

        }

        private void ImageQualityPicker_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            userSelectedImageQuality = true;
        }

        /// <summary>
        /// Re-size content
        /// </summary>
        private void PhoneSettingsPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
           // full width by default
           double full_width = 456;
           // Both landscape orientations carry the Landscape bits, so either one passes the mask
           // test and widens the picker from 456 to 704.
           if ((e.Orientation & PageOrientation.Landscape) == PageOrientation.Landscape)
           {
              full_width = 704;
           }

           ImageQualityPicker.Width = full_width;
        }

        /// <summary>
        /// Image quality has changed
        /// </summary>
        private void ImageQualityPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
          if (userSelectedImageQuality)
          {
             foreach (KeyValuePair<int, string> pair in App.AppSettings.IMAGE_QUALITY_DICTONARY)
             {
                // KeyValuePair equality compares both key and value, so only the pair the picker
                // holds matches; its key is saved before the proxy window settings update runs.
                if (this.ImageQualityPicker.SelectedItem.Equals(pair))
                {
                   App.AppSettings.AcaImageQuality = pair.Key; 
                   App.updateProxyWindowsSettings(true);
                   break;
                }
             }
             userSelectedImageQuality = false;
          }
        }
    }
}
