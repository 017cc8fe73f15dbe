using System;
using System.Windows;
using System.Windows.Input;
using Elvelix.Tests.Views;
using Microsoft.Phone.Controls;
using Xunit;

namespace Elvelix.Tests
{
    /// <summary>The address bar on a page loaded as the app loads its pages: navigation, XAML, then the template.</summary>
    public class UniversalBarTests
    {
        private class TestApp : Application
        {
        }

        [Fact]
        public void BarOnANavigatedPageGetsItsTemplateAndRaisesItsEvents()
        {
            new TestApp();
            PhoneApplicationFrame frame = new PhoneApplicationFrame();
            Application.Current.RootVisual = frame;
            frame.Navigate(new Uri("/Views/BarPage.xaml", UriKind.Relative));
            Deployment.Current.Dispatcher.PumpUntil(() => frame.Content is BarPage && ((BarPage)frame.Content).Seen.Count > 0, TimeSpan.FromSeconds(5));
            BarPage page = (BarPage)frame.Content;

            // With its template applied the bar holds its parts and calls the page back once.
            Assert.NotNull(page.Bar.GetEnterURLTextBox());
            Assert.Equal(new[] { "transition" }, page.Seen);

            // Typing into the address box and pressing Enter reaches the bar's key event.
            page.Bar.GetEnterURLTextBox().InnerTextBox.Text = "example.com";
            page.Bar.GetEnterURLTextBox().InnerTextBox.RaiseBubbling("KeyUp", new KeyEventArgs(Key.Enter));
            Assert.Equal("key Enter example.com", page.Seen[1]);

            // A tap on the second menu entry selects it and raises MenuItemClicked.
            page.Bar.GetMenuItems().ItemsSource = new[] { new MenuEntry("one"), new MenuEntry("two") };
            Deployment.Current.Dispatcher.RunPending();
            ((UIElement)page.Bar.GetMenuItems().ContainerFromIndex(1)).RaiseBubbling("Tap", new GestureEventArgs());
            Assert.Equal("menu 1", page.Seen[2]);
        }

        public class MenuEntry
        {
            public MenuEntry(string text) { ItemText = text; }
            public string ItemText { get; set; }
            public System.Windows.Media.Brush ItemEnabled { get; set; }
        }
    }
}
