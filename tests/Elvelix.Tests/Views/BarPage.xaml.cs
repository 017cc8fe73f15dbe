/*
 * Records each event the bar raises into Seen as a short string, in order, so a test can read them
 * by index: "transition", "key" with the key and the address box text, "menu" with the selected
 * index. Each handler reads the bar's state at the time of the event.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Microsoft.Phone.Controls;

namespace Elvelix.Tests.Views
{
    /// <summary>A page holding the address bar, its events wired in XAML; it records what reaches it.</summary>
    public partial class BarPage : PhoneApplicationPage
    {
        public readonly List<string> Seen = new List<string>();

        public BarPage()
        {
            InitializeComponent();
        }

        private void Bar_PageTransition(object sender, UniversalBar.UniversalBarEventArgs e)
        {
            Seen.Add("transition");
        }

        private void Bar_KeyUp(object sender, KeyEventArgs e)
        {
            Seen.Add("key " + e.Key + " " + Bar.GetEnterURLTextBox().Text);
        }

        private void Bar_MenuItemClicked(object sender, GestureEventArgs e)
        {
            Seen.Add("menu " + Bar.GetMenuItems().SelectedIndex);
        }
    }
}
