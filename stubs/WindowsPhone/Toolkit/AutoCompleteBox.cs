// Stand-in for the Windows Phone Toolkit's AutoCompleteBox: text kept in its template part "Text" (a TextBox), suggestions
// filtered from ItemsSource by TextFilter once MinimumPrefixLength characters are typed, shown in a drop-down list whose
// tapped item becomes SelectedItem and Text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls;

namespace Microsoft.Phone.Controls
{
    public class RoutedPropertyChangingEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangingEventArgs(T oldValue, T newValue, bool isCancelable)
        {
            OldValue = oldValue;
            NewValue = newValue;
            IsCancelable = isCancelable;
        }

        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
        public bool IsCancelable { get; private set; }
        public bool Cancel { get; set; }
    }

    public delegate void RoutedPropertyChangingEventHandler<T>(object sender, RoutedPropertyChangingEventArgs<T> e);
}

namespace System.Windows.Controls
{
    public delegate bool AutoCompleteFilterPredicate<T>(string search, T item);

    public enum AutoCompleteFilterMode { None, StartsWith, StartsWithCaseSensitive, Contains, ContainsCaseSensitive, Custom }

    public class AutoCompleteBox : Control
    {
        private TextBox m_textBox;
        private string m_text = "";
        private object m_selectedItem;
        private readonly ListBox m_dropDown = new ListBox();
        private readonly Popup m_popup = new Popup();
        private bool m_picking;

        public AutoCompleteBox()
        {
            DefaultStyleKey = typeof(AutoCompleteBox);
            m_popup.Child = m_dropDown;
            m_dropDown.SelectionChanged += DropDown_SelectionChanged;
            Adopt(m_popup);
        }

        public IEnumerable ItemsSource { get; set; }
        public int MinimumPrefixLength { get; set; } = 1;
        /// <summary>
        /// This stub never reads this value and filters as soon as Text changes, while the toolkit
        /// waits this many milliseconds before populating.
        /// </summary>
        public int MinimumPopulateDelay { get; set; }
        public InputScope InputScope { get; set; }
        /// <summary>
        /// This stub never reads FilterMode. Populate uses ItemFilter, then TextFilter, else a
        /// case-insensitive prefix match, so Contains and the case-sensitive modes have no effect
        /// here, unlike the toolkit.
        /// </summary>
        public AutoCompleteFilterMode FilterMode { get; set; } = AutoCompleteFilterMode.StartsWith;
        public AutoCompleteFilterPredicate<string> TextFilter { get; set; }
        public AutoCompleteFilterPredicate<object> ItemFilter { get; set; }
        public DataTemplate ItemTemplate { get; set; }
        public double MaxDropDownHeight { get; set; }
        /// <summary>
        /// This stub never reads this flag, so the typed text is never completed with the first
        /// match, as the toolkit does when it is true.
        /// </summary>
        public bool IsTextCompletionEnabled { get; set; }

        public event SelectionChangedEventHandler SelectionChanged { add { AddH("SelectionChanged", value); } remove { RemoveH("SelectionChanged", value); } }
        public event RoutedPropertyChangingEventHandler<bool> DropDownOpening { add { AddH("DropDownOpening", value); } remove { RemoveH("DropDownOpening", value); } }
        public event RoutedPropertyChangedEventHandler<bool> DropDownOpened { add { AddH("DropDownOpened", value); } remove { RemoveH("DropDownOpened", value); } }
        public event RoutedPropertyChangedEventHandler<bool> DropDownClosed { add { AddH("DropDownClosed", value); } remove { RemoveH("DropDownClosed", value); } }
        public event RoutedEventHandler TextChanged { add { AddH("TextChanged", value); } remove { RemoveH("TextChanged", value); } }

        public string Text
        {
            get { return m_text; }
            set
            {
                string v = value ?? "";
                if (v == m_text) return;
                m_text = v;
                if (m_textBox != null && m_textBox.Text != v) m_textBox.Text = v;
                Raise("TextChanged", new RoutedEventArgs { OriginalSource = this });
                if (!m_picking) Populate();
            }
        }

        public string SearchText
        {
            get { return m_text; }
        }

        public object SelectedItem
        {
            get { return m_selectedItem; }
            set
            {
                object old = m_selectedItem;
                if (old == value) return;
                m_selectedItem = value;
                Raise("SelectionChanged", new SelectionChangedEventArgs(old == null ? new List<object>() : new List<object> { old },
                    value == null ? new List<object>() : new List<object> { value }) { OriginalSource = this });
            }
        }

        public bool IsDropDownOpen
        {
            get { return m_popup.IsOpen; }
            set
            {
                if (value == m_popup.IsOpen) return;
                if (value)
                {
                    RoutedPropertyChangingEventArgs<bool> e = new RoutedPropertyChangingEventArgs<bool>(false, true, true) { OriginalSource = this };
                    Raise("DropDownOpening", e);
                    if (e.Cancel) return;
                    m_popup.IsOpen = true;
                    Raise("DropDownOpened", new RoutedPropertyChangedEventArgs<bool>(false, true) { OriginalSource = this });
                }
                else
                {
                    m_popup.IsOpen = false;
                    Raise("DropDownClosed", new RoutedPropertyChangedEventArgs<bool>(true, false) { OriginalSource = this });
                }
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            m_textBox = GetTemplateChild("Text") as TextBox;
            if (m_textBox != null)
            {
                m_textBox.Text = m_text;
                m_textBox.InputScope = InputScope;
                m_textBox.TextChanged += (s, e) => Text = m_textBox.Text;
            }
        }

        /// <summary>Filters ItemsSource with the typed text and shows the matches (or closes the list when none).</summary>
        private void Populate()
        {
            List<object> matches = new List<object>();
            if (ItemsSource != null && m_text.Length >= MinimumPrefixLength)
            {
                foreach (object item in ItemsSource)
                {
                    string s = Convert.ToString(item);
                    bool keep;
                    if (ItemFilter != null) keep = ItemFilter(m_text, item);
                    else if (TextFilter != null) keep = TextFilter(m_text, s);
                    else keep = s.StartsWith(m_text, StringComparison.OrdinalIgnoreCase);
                    if (keep) matches.Add(item);
                }
            }
            m_dropDown.ItemTemplate = ItemTemplate;
            m_dropDown.ItemsSource = matches;
            IsDropDownOpen = matches.Count > 0;
        }

        private void DropDown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_dropDown.SelectedItem == null) return;
            object item = m_dropDown.SelectedItem;
            m_picking = true;
            Text = Convert.ToString(item);
            m_picking = false;
            SelectedItem = item;
            IsDropDownOpen = false;
        }

        internal override IEnumerable<UIElement> Children_()
        {
            foreach (UIElement c in base.Children_()) yield return c;
            yield return m_popup;
        }
    }
}
