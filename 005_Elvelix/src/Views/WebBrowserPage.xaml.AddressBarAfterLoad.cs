namespace Elvelix.Views
{
    public partial class WebBrowserPage
    {
        /// <summary>
        /// Brings the address bar back after a page load, unless the tabs, the menu or full screen
        /// are showing.
        /// </summary>
        private void ReopenAddressPanel()
        {
            if (!this.UniversalBar.IsFullScreen() && !this.UniversalBar.IsMenuOpen())
            {
                ShowAddressPanel(false);
            }
        }

        /// <summary>
        /// Shows the loaded page's address in the bar, unless the user is typing there.
        /// </summary>
        private void DisplayUrlBarText()
        {
            if (!this.UniversalBar.EnterURLBoxFocused)
            {
                string location = App.ProxyWindow.GetContentLocation();
                this.UniversalBar.UpdateURLBarText(string.IsNullOrEmpty(location) ? Elvelix.Resources.Labels.EnterURLTextBoxDefaultText : location);
            }
        }
    }
}
