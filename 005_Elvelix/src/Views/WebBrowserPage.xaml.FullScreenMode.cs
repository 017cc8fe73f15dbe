/*
 * Switches the browser page into and out of full screen. StartFullScreenVisibilityTimer arms a
 * one-shot DispatcherTimer, and its tick calls OpenFullScreen, which shrinks the content panel's
 * bottom margin to 30 and puts the universal bar into full screen. CloseFullScreen restores the 70
 * margin and shows the address panel. Both methods first cancel any pending timer, so a late tick
 * cannot reopen full screen. The field fullscreenVisibilityTimer holds the one pending timer, or
 * null when none is armed.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Elvelix.Views
{
    public partial class WebBrowserPage
    {
        #region Full screen mode

        private void OpenFullScreen()
        {
            StopVisibilityTimer();            
            ContentPanel.Margin = new Thickness(0, 0, 0, 30);
            this.UniversalBar.ToFullScreen();
        }

        private void CloseFullScreen()
        {
            StopVisibilityTimer();
            ShowAddressPanel(false);
            ContentPanel.Margin = new Thickness(0, 0, 0, 70);
        }

        private void CloseFullScreen_Tap(object sender, GestureEventArgs e)
        {
            // Full screen is closed first, and then the URL bar menu handler runs with the same
            // sender and arguments.
            CloseFullScreen();
            UrlBarMenuButton_Click(sender, e);
        }

        /// <summary>
        /// Stops any existing timer and starts a fresh one-shot timer; 5000 ms by default before
        /// going full screen.
        /// </summary>
        private void StartFullScreenVisibilityTimer(int delay=5000)
        {
            if (null != fullscreenVisibilityTimer)
            {
                fullscreenVisibilityTimer.Stop();
                fullscreenVisibilityTimer = null;
            }

            // A new timer is created on each start. The previous one was stopped above, so its
            // tick cannot also fire.
            fullscreenVisibilityTimer = new DispatcherTimer();
            fullscreenVisibilityTimer.Interval = TimeSpan.FromMilliseconds(delay);
            fullscreenVisibilityTimer.Tick += fullScreenVisibilityTimer_Fired;
            fullscreenVisibilityTimer.Start();
        }

        
        public void fullScreenVisibilityTimer_Fired(object sender, EventArgs e)
        {
            // A null field means the pending switch was cancelled through StopVisibilityTimer(),
            // so a stale tick changes nothing.
            if (null != fullscreenVisibilityTimer)
            {
                // The timer that fired is stopped so it acts once. OpenFullScreen then clears the
                // field through the parameterless overload.
                StopVisibilityTimer(sender as DispatcherTimer);
                OpenFullScreen();
            }
        }

        /// <summary>
        /// Stops only the timer passed in and leaves fullscreenVisibilityTimer as it is. A null
        /// argument is ignored.
        /// </summary>
        public void StopVisibilityTimer(DispatcherTimer sender)
        {
            if (null != sender)
            {
                sender.Stop();
                sender = null;
            }
        }        

        public void StopVisibilityTimer()
        {
            if (null != fullscreenVisibilityTimer)
            {
                fullscreenVisibilityTimer.Stop();
                fullscreenVisibilityTimer = null;
            }
        }

        #endregion
    }
}
