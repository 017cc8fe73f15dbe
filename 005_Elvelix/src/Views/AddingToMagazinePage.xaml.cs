using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Elvelix.Model;
using Resources = Elvelix.Resources.Labels;
using Microsoft.Phone.Controls;

namespace Elvelix.Views
{
    public partial class AddingToMagazinePage : PhoneApplicationPage
    {
        // Constructor
        public AddingToMagazinePage()
        {
            InitializeComponent();
            // Adds tilt to every TextBlock in the app, not just on this page, because
            // TiltableItems is a static list.
            TiltEffect.TiltableItems.Add(typeof(TextBlock));
        }

        private void TextBlock_Tap(object sender, GestureEventArgs e)
        {
            var item = sender as TextBlock;
            // Brush comes from the page's resources, which look up through the app resources to
            // find the theme accent.
            item.Foreground = (System.Windows.Media.Brush)Resources["PhoneAccentBrush"];
            var url = item.Tag.ToString();
            // The URL from the tag is appended without encoding, so any '&' or '#' in it is read
            // as part of this page's query.
            NavigationService.Navigate(new Uri("/Views/WebBrowserPage.xaml?urlToLoad=" + url, UriKind.Relative));
        }

        private void TipsContinueButton_Tap(object sender, GestureEventArgs e)
        {
            NavigationService.GoBack();
        }

    }
}
