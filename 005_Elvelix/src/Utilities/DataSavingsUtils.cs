/*
 * Formats a data-usage count for display and, once the user confirms in a dialog, resets every
 * stored usage counter and saves the settings.
 */
namespace Elvelix.Utilities
{
    using System;
    using System.IO.IsolatedStorage;
    using System.Windows;
    using Elvelix.Resources;
    
    public class DataSavingsUtils
    {
        /// <summary>
        /// Counts under 128 are shown as they are with " KB"; larger counts are divided by 1024 or
        /// by 1024*1024 and shown with two decimals, so 127 gives "127 KB", 2048 gives "2.00 MB"
        /// and 3145728 gives "3.00 GB".
        /// </summary>
        public static string GetFormattedDataUsage(long totalData)
        {
            string strData;
            if (totalData < 128)
            {
                strData = totalData + " KB";
            }
            else if(totalData >= 128 && totalData < 1024*1024)
            {
                strData = (String.Format("{0:0.00}", (totalData/1024.0))) + " MB";
            }
            else
            {
                strData = (String.Format("{0:0.00}", (totalData/(1024.0*1024.0)))) + " GB";
            }

            return strData;
        }

        public static void ClearData()
        {
            // Cancel leaves every counter untouched; only OK runs the reset below.
            if (MessageBox.Show(Labels.ClearAllUsageDataMessageBoxMessage,
                                Labels.ClearAllUsageDataMessageBoxTitle,
                                MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                // Cellular
                App.AppSettings.ds_TotalCellularDataUsed = 0;
                // Wifi
                App.AppSettings.ds_TotalWifiDataUsed = 0;
                // Smart Text
                App.AppSettings.ds_TotalSmartTextDataUsed = 0;
                // Skydrive
                App.AppSettings.ds_TotalSkydriveDataUsed = 0;
                // Translate
                App.AppSettings.ds_TotalTranslateDataUsed = 0;
                // Content server
                // Cellular
                App.AppSettings.ds_ContentServerCellularDataSent = 0;
                // Wifi
                App.AppSettings.ds_ContentServerWifiDataSent = 0;
                // Skydrive
                App.AppSettings.ds_ContentServerSkydriveDataSent = 0;
                // Magazine
                App.AppSettings.ds_TotalMagazineDataUsed = 0;
                // Download pics
                App.AppSettings.ds_TotalImageDownloadDataUsed = 0;

                App.AppSettings.ds_PecentSaved = 0;

                // The refresh flag is raised, and PersistToDB runs last, after every value above
                // has been zeroed, so the saved settings hold the complete reset.
                App.visitedRequiresRefresh = true;

                App.PersistToDB();
            }
        }
    }
}
