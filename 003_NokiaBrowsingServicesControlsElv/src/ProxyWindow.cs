/*
 * Declares what a browser host window must offer: back navigation, stopping, navigating to a URI,
 * reporting its current location, and fetching a new device id and key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Nokia.Browsing.Services.Controls.Elvelix
{
    public interface ProxyWindow
    {
        bool CanGoBack();

        string GoBack();

        void Stop();

        void Navigate(System.Uri uri);

        string GetContentLocation();

        void GoFetchNewDeviceIdAndKey();
    }
}
