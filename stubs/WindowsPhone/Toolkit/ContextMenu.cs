// Stand-in for the Windows Phone Toolkit's ContextMenu, MenuItem and ContextMenuService (Microsoft.Phone.Controls): a menu
// attached to an element opens when a Hold reaches that element (or when IsOpen is set); a tap on one of its items closes
// the menu and raises the item's Click. The menu hangs under its owner, so an item's DataContext is the owner's.
// The host finds the open menu through ContextMenuService.OpenMenu.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Microsoft.Phone.Controls
{
    public class MenuItem : Control
    {
        public object Header { get; set; }
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }

        public event RoutedEventHandler Click { add { AddH("Click", value); } remove { RemoveH("Click", value); } }

        /// <summary>A tap on the item clicks it; the tap goes no further (not to the menu's owner).</summary>
        internal override void OnRoutedEvent(string name, RoutedEventArgs args)
        {
            base.OnRoutedEvent(name, args);
            if (name != "Tap") return;
            ((GestureEventArgs)args).Handled = true;
            if (IsEnabled) OnClick();
        }

        protected virtual void OnClick()
        {
            ContextMenu menu = ParentElement as ContextMenu;
            if (menu != null) menu.IsOpen = false;
            Raise("Click", new RoutedEventArgs { OriginalSource = this });
            if (Command != null && Command.CanExecute(CommandParameter)) Command.Execute(CommandParameter);
        }
    }

    public class ContextMenu : ItemsControl
    {
        private bool m_isOpen;
        private DependencyObject m_owner;

        public bool IsZoomEnabled { get; set; } = true;
        public bool IsFadeEnabled { get; set; } = true;
        public double VerticalOffset { get; set; }

        public event RoutedEventHandler Opened { add { AddH("Opened", value); } remove { RemoveH("Opened", value); } }
        public event RoutedEventHandler Closed { add { AddH("Closed", value); } remove { RemoveH("Closed", value); } }

        /// <summary>The element the menu is attached to; the menu hangs under it (its DataContext and resources).</summary>
        public DependencyObject Owner
        {
            get { return m_owner; }
            internal set
            {
                m_owner = value;
                m_parent = value as UIElement;
                RefreshBindings();
            }
        }

        public bool IsOpen
        {
            get { return m_isOpen; }
            set
            {
                if (m_isOpen == value) return;
                if (value)
                {
                    ContextMenu other = ContextMenuService.OpenMenu;
                    if (other != null) other.IsOpen = false;
                    m_isOpen = true;
                    ContextMenuService.OpenMenu = this;
                    RefreshBindings();
                    if (!IsLoadedInTree) LoadTree(this);
                    Raise("Opened", new RoutedEventArgs { OriginalSource = this });
                }
                else
                {
                    m_isOpen = false;
                    if (ContextMenuService.OpenMenu == this) ContextMenuService.OpenMenu = null;
                    Raise("Closed", new RoutedEventArgs { OriginalSource = this });
                }
            }
        }
    }

    public static class ContextMenuService
    {
        private static readonly ConditionalWeakTable<DependencyObject, ContextMenu> s_menus = new ConditionalWeakTable<DependencyObject, ContextMenu>();
        private static ContextMenu s_open;

        static ContextMenuService()
        {
            UIElement.RoutedHook += OnRouted;
        }

        /// <summary>The menu open now (at most one), for the host to show and tap.</summary>
        public static ContextMenu OpenMenu
        {
            get { return s_open; }
            internal set { s_open = value; }
        }

        public static ContextMenu GetContextMenu(DependencyObject element)
        {
            ContextMenu menu;
            return element != null && s_menus.TryGetValue(element, out menu) ? menu : null;
        }

        /// <summary>Set from XAML (&lt;toolkit:ContextMenuService.ContextMenu&gt;) or code.</summary>
        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            ContextMenu old = GetContextMenu(element);
            if (old != null)
            {
                old.IsOpen = false;
                old.Owner = null;
            }
            s_menus.AddOrUpdate(element, value);
            if (value != null) value.Owner = element;
        }

        /// <summary>Opens the menu of the element, or of its nearest parent that has one, as a hold there does.</summary>
        public static ContextMenu OpenFor(UIElement element)
        {
            for (UIElement e = element; e != null; e = e.ParentElement)
            {
                ContextMenu menu = GetContextMenu(e);
                if (menu != null)
                {
                    menu.IsOpen = true;
                    return menu;
                }
            }
            return null;
        }

        /// <summary>A Hold that reaches an element with a menu opens the menu and goes no further.</summary>
        private static void OnRouted(UIElement element, string name, RoutedEventArgs args)
        {
            GestureEventArgs g = args as GestureEventArgs;
            if (name != "Hold" || g == null || g.Handled) return;
            ContextMenu menu = GetContextMenu(element);
            if (menu == null) return;
            menu.IsOpen = true;
            g.Handled = true;
        }
    }
}
