/*
 * Handlers for proxy window authentication events, reached through the shared App.ProxyWindow. Two
 * of them copy device time values from the proxy window into app settings. Two others cancel the
 * current request and report a secure-key error on the UI thread. The last two do nothing.
 */
using System.Windows;
using Nokia.Browsing.Services.Controls.Elvelix;
using Microsoft.Phone.Shell;
using Elvelix.Resources;

namespace Elvelix.Views
{
    public partial class WebBrowserPage
    {
        public void ProxyWindowNewDeviceUtcEvent(object sender, ProxyWindowEventArgs e)
        {
            // The value is read from App.ProxyWindow, not from the event arguments, and is stored
            // on whatever thread raises the event.
            App.AppSettings.AcaDeviceUTC = App.ProxyWindow.DeviceUTC;
        }

        public void ProxyWindowNewDeviceOffsetEvent(object sender, ProxyWindowEventArgs e)
        {
            // Same pattern as the UTC handler: the offset comes from the proxy window object, not
            // from e.
            App.AppSettings.AcaDeviceOffset = App.ProxyWindow.DeviceOffset;
        }

        public void ProxyWindowSecureKeyRequestFailedEvent(object sender, ProxyWindowEventArgs e)
        {
            // CancelRequest and MessageBox touch the UI, so they are posted to the dispatcher. The
            // request is cancelled before the modal box opens, so the request stops while the
            // message waits for dismissal.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                          {
                                                              CancelRequest();
                                                              MessageBox.Show(Labels.SecureKeyRequestError);
                                                          });
        }
        
        public void ProxyWindowProxyAuthDenyEvent(object sender, ProxyWindowEventArgs e)
        {
            // Same sequence as the secure-key failure, but with the key-mismatch message.
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                                                          {
                                                              CancelRequest();
                                                              MessageBox.Show(Labels.SecureKeyMismatchError);
                                                          });
        }        
        
        public void ProxyWindowProxyAuthUpdate(object sender, ProxyWindowEventArgs e)
        {            
            // ended to be okey, no action required            
        }
        
        public void ProxyWindowFetchNewDeviceIdAndKey(object sender, ProxyWindowEventArgs e)
        {
            // ended to be okey, no action required            
        }
    }
}
