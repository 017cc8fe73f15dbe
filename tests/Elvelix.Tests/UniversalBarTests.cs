using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Xunit;

namespace Elvelix.Tests
{
    /// <summary>The address bar control loaded from XAML with its template from themes/generic.xaml.</summary>
    public class UniversalBarTests
    {
        private const string PageXaml =
            "<Grid xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" " +
            "xmlns:universalBar=\"clr-namespace:UniversalBar;assembly=UniversalBar\">" +
            "<universalBar:UniversalBar x:Name=\"UniversalBar\"/></Grid>";

        [Fact]
        public void TemplateIsAppliedOnFirstLayoutAndItsPartsWork()
        {
            Grid page = (Grid)XamlReader.Load(PageXaml);
            UniversalBar.UniversalBar bar = (UniversalBar.UniversalBar)page.FindName("UniversalBar");
            List<string> seen = new List<string>();
            bar.PageTransitionCallback += (s, e) => seen.Add("transition");
            bar.AutoCompleteBoxKeyUp += (s, e) => seen.Add("key " + e.Key + " " + bar.GetEnterURLTextBox().Text);
            bar.MenuItemClicked += (s, e) => seen.Add("menu " + bar.GetMenuItems().SelectedIndex);
            Assert.Null(bar.GetEnterURLTextBox());

            FrameworkElement.LoadTree(page);
            Assert.Equal(new[] { "transition" }, seen);

            // Typing into the address box and pressing Enter reaches the bar's key event.
            TextBox inner = bar.GetEnterURLTextBox().InnerTextBox;
            inner.Text = "example.com";
            inner.RaiseBubbling("KeyUp", new KeyEventArgs(Key.Enter));
            Assert.Equal("key Enter example.com", seen[1]);

            // A tap on the second menu entry selects it and raises MenuItemClicked.
            bar.GetMenuItems().ItemsSource = new[] { new MenuEntry("one"), new MenuEntry("two") };
            Deployment.Current.Dispatcher.RunPending();
            UIElement second = (UIElement)bar.GetMenuItems().ContainerFromIndex(1);
            second.RaiseBubbling("Tap", new GestureEventArgs());
            Assert.Equal("menu 1", seen[2]);
        }

        public class MenuEntry
        {
            public MenuEntry(string text) { ItemText = text; }
            public string ItemText { get; set; }
            public System.Windows.Media.Brush ItemEnabled { get; set; }
        }
    }
}
