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
            // Brush comes from the app resources, which hold the theme accent.
            item.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["PhoneAccentBrush"];
            var url = item.Tag.ToString();
            // The URL from the tag is escaped, so any '&' or '#' in it stays in the value.
            NavigationService.Navigate(new Uri("/Views/WebBrowserPage.xaml?urlToLoad=" + Uri.EscapeDataString(url), UriKind.Relative));
        }

        private void TipsContinueButton_Tap(object sender, GestureEventArgs e)
        {
            NavigationService.GoBack();
        }

    }
}
