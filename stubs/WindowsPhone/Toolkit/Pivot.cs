// Stand-in for the phone SDK's Pivot / PivotItem and Panorama / PanoramaItem (Microsoft.Phone.Controls): selectors whose
// items (given in XAML or added in code) are children in the tree. The first item is selected as soon as there is one;
// selection changes made before the control is first shown are raised once, as a single SelectionChanged, after it is shown.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Microsoft.Phone.Controls.Primitives
{
    /// <summary>What Pivot and Panorama share: items kept as children, first item selected, SelectionChanged once shown.</summary>
    public class PagedItemsControl : Selector
    {
        private readonly List<object> m_shownItems = new List<object>();
        private bool m_shown;
        private bool m_raisedSinceShown;

        public PagedItemsControl()
        {
            Loaded += OnFirstLoaded;
        }

        public object Title { get; set; }
        public DataTemplate TitleTemplate { get; set; }
        public DataTemplate HeaderTemplate { get; set; }

        private void OnFirstLoaded(object sender, RoutedEventArgs e)
        {
            if (m_shown) return;
            m_shown = true;
            // After the whole first layout pass, as the phone does: the page's other controls have their templates by then.
            Dispatcher.BeginInvoke(() =>
            {
                if (m_raisedSinceShown) return;
                if (SelectedIndex < 0 && Items.Count > 0)
                {
                    SelectedIndex = 0;
                }
                else if (SelectedIndex >= 0)
                {
                    OnSelectionChanged(new SelectionChangedEventArgs(new List<object>(), new List<object> { SelectedItem }) { OriginalSource = this });
                }
            });
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            if (!m_shown) return;
            m_raisedSinceShown = true;
            base.OnSelectionChanged(e);
        }

        /// <summary>Keeps the containers of items that stay (no reload of their subtree), adds and removes the others.</summary>
        internal override void OnItemsChanged()
        {
            List<FrameworkElement> containers = new List<FrameworkElement>();
            foreach (object item in Items)
            {
                int old = m_shownItems.IndexOf(item);
                containers.Add(old >= 0 && old < m_containers.Count ? m_containers[old] : ContainerFor(item));
            }
            foreach (FrameworkElement c in m_containers)
            {
                if (!containers.Contains(c)) Orphan(c);
            }
            List<FrameworkElement> kept = new List<FrameworkElement>(m_containers);
            m_containers.Clear();
            m_containers.AddRange(containers);
            m_shownItems.Clear();
            m_shownItems.AddRange(Items);
            foreach (FrameworkElement c in containers)
            {
                if (!kept.Contains(c)) Adopt(c);
            }
            if (SelectedIndex >= Items.Count || SelectedIndex < 0 && Items.Count > 0)
            {
                SelectedIndex = Items.Count > 0 ? 0 : -1;
            }
        }
    }
}

namespace Microsoft.Phone.Controls
{
    using Microsoft.Phone.Controls.Primitives;

    public class Pivot : PagedItemsControl
    {
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    public class Panorama : PagedItemsControl
    {
        public object DefaultItem { get; set; }
    }

    public class PanoramaItem : ContentControl
    {
        public object Header { get; set; }
        public Orientation Orientation { get; set; }
    }
}
