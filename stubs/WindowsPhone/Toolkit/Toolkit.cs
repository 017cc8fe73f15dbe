// Stand-in for Windows Phone Toolkit controls (Microsoft.Phone.Controls): ListPicker (a selector that always selects its
// first item once it has items; Pick is the user's touch and choice), ToggleSwitch (a tap toggles IsChecked and raises
// Checked / Unchecked, then Click), PerformanceProgressBar and TiltEffect (kept values, no animation).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Microsoft.Phone.Controls
{
    public enum ListPickerMode { Normal, Expanded, Full }
    public enum ExpansionMode { ExpansionAllowed, FullScreenOnly }

    public class ListPicker : Selector
    {
        public object Header { get; set; }
        public DataTemplate HeaderTemplate { get; set; }
        public object FullModeHeader { get; set; }
        public DataTemplate FullModeItemTemplate { get; set; }
        /// <summary>
        /// ExpansionMode and ItemCountThreshold are only stored in this stub; in the toolkit they
        /// decide whether a tap expands the picker in place or opens the full-screen list.
        /// </summary>
        public ExpansionMode ExpansionMode { get; set; }
        public int ItemCountThreshold { get; set; } = 5;
        /// <summary>
        /// Nothing here sets ListPickerMode, so it stays Normal, unlike the toolkit, where opening
        /// the picker changes it to Expanded or Full.
        /// </summary>
        public ListPickerMode ListPickerMode { get; private set; }

        /// <summary>The user touches the picker (ManipulationCompleted) and chooses item index.</summary>
        public void Pick(int index)
        {
            Raise("ManipulationCompleted", new ManipulationCompletedEventArgs { OriginalSource = this, ManipulationContainer = this });
            SelectedIndex = index;
        }

        internal override void OnItemsChanged()
        {
            base.OnItemsChanged();
            if (SelectedIndex < 0 && Items.Count > 0) SelectedIndex = 0;
        }
    }

    public class ToggleSwitch : ContentControl
    {
        private bool? m_isChecked = false;
        private bool m_defaultContent = true;
        private bool m_settingDefault;

        public ToggleSwitch()
        {
            SetDefaultContent();
        }

        public object Header { get; set; }
        public DataTemplate HeaderTemplate { get; set; }
        public Brush SwitchForeground { get; set; }

        public event EventHandler<RoutedEventArgs> Checked { add { AddH("Checked", value); } remove { RemoveH("Checked", value); } }
        public event EventHandler<RoutedEventArgs> Unchecked { add { AddH("Unchecked", value); } remove { RemoveH("Unchecked", value); } }
        public event EventHandler<RoutedEventArgs> Indeterminate { add { AddH("Indeterminate", value); } remove { RemoveH("Indeterminate", value); } }
        public event EventHandler<RoutedEventArgs> Click { add { AddH("Click", value); } remove { RemoveH("Click", value); } }

        /// <summary>Shows "On" / "Off" unless the code or XAML gave its own content.</summary>
        private void SetDefaultContent()
        {
            m_settingDefault = true;
            Content = m_isChecked == true ? "On" : "Off";
            m_settingDefault = false;
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            if (!m_settingDefault) m_defaultContent = false;
        }

        public bool? IsChecked
        {
            get { return m_isChecked; }
            set
            {
                if (m_isChecked == value) return;
                m_isChecked = value;
                if (m_defaultContent) SetDefaultContent();
                Raise(value == true ? "Checked" : value == false ? "Unchecked" : "Indeterminate", new RoutedEventArgs { OriginalSource = this });
            }
        }

        /// <summary>A tap on the switch flips it, then raises Click.</summary>
        internal override void OnRoutedEvent(string name, RoutedEventArgs args)
        {
            base.OnRoutedEvent(name, args);
            if (name != "Tap" || !IsEnabled) return;
            GestureEventArgs g = (GestureEventArgs)args;
            if (g.ClickDone) return;
            g.ClickDone = true;
            IsChecked = IsChecked != true;
            Raise("Click", new RoutedEventArgs { OriginalSource = this });
        }
    }

    public class PerformanceProgressBar : ProgressBar
    {
    }

    /// <summary>Tilt on touch: only the values are kept (no animation here).</summary>
    public class TiltEffect : DependencyObject
    {
        private static readonly ConditionalWeakTable<DependencyObject, object> s_enabled = new ConditionalWeakTable<DependencyObject, object>();

        public static readonly List<Type> TiltableItems = new List<Type> { typeof(ButtonBase), typeof(ListBoxItem) };

        public static bool GetIsTiltEnabled(DependencyObject source)
        {
            object v;
            return s_enabled.TryGetValue(source, out v) && (bool)v;
        }

        public static void SetIsTiltEnabled(DependencyObject source, bool value)
        {
            s_enabled.AddOrUpdate(source, value);
        }
    }
}
