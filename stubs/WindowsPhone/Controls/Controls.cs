// Stand-in for Silverlight's System.Windows.Controls: the controls the phone code and its XAML use. Properties hold
// values; selection, text and clicks raise their events; templates come from XAML (ControlTemplate / DataTemplate).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }
    public enum SelectionMode { Single, Multiple, Extended }
    public enum ClickMode { Release, Press, Hover }

    public class Control : FrameworkElement
    {
        private bool m_templateApplied;

        public ControlTemplate Template { get; set; }
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        public double FontSize { get; set; } = 20;
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; }
        public FontStyle FontStyle { get; set; }
        public FontStretch FontStretch { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; }
        public VerticalAlignment VerticalContentAlignment { get; set; }
        public bool IsTabStop { get; set; } = true;
        public int TabIndex { get; set; }
        public object DefaultStyleKey { get; set; }

        private bool m_isEnabled = true;
        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set
            {
                bool old = m_isEnabled;
                m_isEnabled = value;
                if (old != value) Raise("IsEnabledChanged", new DependencyPropertyChangedEventArgs(null, old, value));
            }
        }

        public event DependencyPropertyChangedEventHandler IsEnabledChanged { add { AddH("IsEnabledChanged", value); } remove { RemoveH("IsEnabledChanged", value); } }

        /// <summary>
        /// Focus here always returns true and focuses the control even when IsEnabled or IsTabStop
        /// is false, unlike Silverlight, where Focus returns false and leaves focus where it was
        /// when the control cannot take focus.
        /// </summary>
        public bool Focus()
        {
            FocusManager.SetFocus(this);
            return true;
        }

        /// <summary>Applies the default style (DefaultStyleKey in the control assembly's themes/generic.xaml) and the template.</summary>
        public bool ApplyTemplate()
        {
            if (m_templateApplied) return false;
            if (Style == null && DefaultStyleKey != null)
            {
                Style s = ThemeResources.DefaultStyle(DefaultStyleKey as Type ?? GetType());
                if (s != null) s.ApplyTo(this, true);
            }
            else if (Style != null)
            {
                Style.ApplyTo(this, false);
            }
            if (Template == null) return false;
            m_templateApplied = true;
            FrameworkElement root = Template.LoadContent(this);
            m_templateRoot = root;
            if (root != null)
            {
                root.IsNameScope = true;
                Adopt(root);
            }
            OnApplyTemplate();
            return true;
        }

        public virtual void OnApplyTemplate()
        {
        }

        protected DependencyObject GetTemplateChild(string childName)
        {
            return m_templateRoot == null ? null : FindInScope(m_templateRoot, childName, true);
        }

        protected virtual void OnGotFocus(RoutedEventArgs e) { }
        protected virtual void OnLostFocus(RoutedEventArgs e) { }
        protected virtual void OnKeyUp(KeyEventArgs e) { }
        protected virtual void OnKeyDown(KeyEventArgs e) { }
        protected virtual void OnTap(GestureEventArgs e) { }
        protected virtual void OnManipulationCompleted(ManipulationCompletedEventArgs e) { }

        internal override void OnRoutedEvent(string name, RoutedEventArgs args)
        {
            if (args.OriginalSource == this || name == "Tap")
            {
                switch (name)
                {
                    case "KeyUp": OnKeyUp((KeyEventArgs)args); break;
                    case "KeyDown": OnKeyDown((KeyEventArgs)args); break;
                    case "Tap": if (args.OriginalSource == this) OnTap((GestureEventArgs)args); break;
                    case "GotFocus": OnGotFocus(args); break;
                    case "LostFocus": OnLostFocus(args); break;
                }
            }
        }
    }

    public delegate void DependencyPropertyChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);

    /// <summary>Keeps the focused control and raises GotFocus / LostFocus.</summary>
    public static class FocusManager
    {
        private static Control s_focused;

        public static object GetFocusedElement()
        {
            return s_focused;
        }

        internal static void SetFocus(Control c)
        {
            if (s_focused == c) return;
            Control old = s_focused;
            s_focused = c;
            if (old != null) old.RaiseBubbling("LostFocus", new RoutedEventArgs { OriginalSource = old });
            if (c != null) c.RaiseBubbling("GotFocus", new RoutedEventArgs { OriginalSource = c });
        }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        private object m_content;

        public DataTemplate ContentTemplate { get; set; }

        public object Content
        {
            get { return m_content; }
            set
            {
                object old = m_content;
                UIElement oldElement = old as UIElement;
                if (oldElement != null) Orphan(oldElement);
                m_content = value;
                if (value is UIElement) Adopt((UIElement)value);
                OnContentChanged(old, value);
            }
        }

        protected virtual void OnContentChanged(object oldContent, object newContent)
        {
        }

        internal override IEnumerable<UIElement> Children_()
        {
            if (m_templateRoot != null) yield return m_templateRoot;
            if (m_content is UIElement && !IsInTemplate((UIElement)m_content)) yield return (UIElement)m_content;
        }

        private bool IsInTemplate(UIElement e)
        {
            return m_templateRoot != null && e.ParentElement != this;
        }
    }

    [ContentProperty("Content")]
    public class ContentPresenter : FrameworkElement
    {
        private object m_content;
        private UIElement m_shown;

        public DataTemplate ContentTemplate { get; set; }

        public object Content
        {
            get
            {
                if (m_content != null) return m_content;
                ContentControl owner = TemplatedOwner as ContentControl;
                return owner != null ? owner.Content : null;
            }
            set { m_content = value; }
        }

        internal FrameworkElement TemplatedOwner;

        internal override IEnumerable<UIElement> Children_()
        {
            object c = Content;
            UIElement shown = c as UIElement;
            if (shown == null && c != null && ContentTemplate != null)
            {
                if (m_shown == null)
                {
                    FrameworkElement fe = ContentTemplate.LoadContent(null);
                    fe.DataContext = c;
                    m_shown = fe;
                }
                shown = m_shown;
            }
            if (shown != null)
            {
                if (shown.m_parent == null || shown.m_parent == TemplatedOwner) shown.m_parent = this;
                yield return shown;
            }
        }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        private UIElement m_content;

        public UIElement Content
        {
            get { return m_content; }
            set
            {
                Orphan(m_content);
                m_content = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<UIElement> Children_()
        {
            if (m_content != null) yield return m_content;
        }
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        private readonly UIElementCollection m_children;

        public Panel()
        {
            m_children = new UIElementCollection(this);
        }

        public UIElementCollection Children
        {
            get { return m_children; }
        }

        public Brush Background { get; set; }

        internal override IEnumerable<UIElement> Children_()
        {
            return m_children;
        }
    }

    public class UIElementCollection : Collection<UIElement>
    {
        private readonly FrameworkElement m_owner;

        internal UIElementCollection(FrameworkElement owner)
        {
            m_owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            if (item != null && item.ParentElement != null && item.ParentElement != m_owner)
            {
                throw new InvalidOperationException("Element is already the child of another element.");
            }
            base.InsertItem(index, item);
            m_owner.Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            UIElement item = this[index];
            base.RemoveItem(index);
            m_owner.Orphan(item);
        }

        protected override void SetItem(int index, UIElement item)
        {
            m_owner.Orphan(this[index]);
            base.SetItem(index, item);
            m_owner.Adopt(item);
        }

        protected override void ClearItems()
        {
            List<UIElement> old = new List<UIElement>(this);
            base.ClearItems();
            foreach (UIElement e in old) m_owner.Orphan(e);
        }
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; }
    }

    public class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; }
    }

    public class Grid : Panel
    {
        private static readonly Dictionary<UIElement, int[]> s_cells = new Dictionary<UIElement, int[]>();

        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
        public List<ColumnDefinition> ColumnDefinitions { get; } = new List<ColumnDefinition>();
        public bool ShowGridLines { get; set; }

        private static int[] Cell(UIElement e)
        {
            lock (s_cells)
            {
                int[] c;
                if (!s_cells.TryGetValue(e, out c)) s_cells[e] = c = new int[] { 0, 0, 1, 1 };
                return c;
            }
        }

        public static void SetRow(UIElement e, int v) { Cell(e)[0] = v; }
        public static int GetRow(UIElement e) { return Cell(e)[0]; }
        public static void SetColumn(UIElement e, int v) { Cell(e)[1] = v; }
        public static int GetColumn(UIElement e) { return Cell(e)[1]; }
        public static void SetRowSpan(UIElement e, int v) { Cell(e)[2] = v; }
        public static int GetRowSpan(UIElement e) { return Cell(e)[2]; }
        public static void SetColumnSpan(UIElement e, int v) { Cell(e)[3] = v; }
        public static int GetColumnSpan(UIElement e) { return Cell(e)[3]; }
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class WrapPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class VirtualizingStackPanel : StackPanel
    {
    }

    public class Canvas : Panel
    {
        private static readonly Dictionary<UIElement, double[]> s_pos = new Dictionary<UIElement, double[]>();

        private static double[] Pos(UIElement e)
        {
            lock (s_pos)
            {
                double[] p;
                if (!s_pos.TryGetValue(e, out p)) s_pos[e] = p = new double[3];
                return p;
            }
        }

        public static void SetLeft(UIElement e, double v) { Pos(e)[0] = v; }
        public static double GetLeft(UIElement e) { return Pos(e)[0]; }
        public static void SetTop(UIElement e, double v) { Pos(e)[1] = v; }
        public static double GetTop(UIElement e) { return Pos(e)[1]; }
        public static void SetZIndex(UIElement e, int v) { Pos(e)[2] = v; }
        public static int GetZIndex(UIElement e) { return (int)Pos(e)[2]; }
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        private UIElement m_child;

        public UIElement Child
        {
            get { return m_child; }
            set
            {
                Orphan(m_child);
                m_child = value;
                Adopt(value);
            }
        }

        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public CornerRadius CornerRadius { get; set; }
        public Thickness Padding { get; set; }

        internal override IEnumerable<UIElement> Children_()
        {
            if (m_child != null) yield return m_child;
        }
    }

    [ContentProperty("Inlines")]
    public class TextBlock : FrameworkElement
    {
        private string m_text = "";

        public string Text
        {
            get { return m_text; }
            set { m_text = value ?? ""; }
        }

        /// <summary>
        /// Inlines and Text are kept apart in this stub, so setting Text leaves Inlines unchanged,
        /// unlike Silverlight, where setting Text replaces the Inlines with a single Run holding
        /// that text.
        /// </summary>
        public List<System.Windows.Documents.Inline> Inlines { get; } = new List<System.Windows.Documents.Inline>();
        public Brush Foreground { get; set; }
        public double FontSize { get; set; } = 20;
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; }
        public FontStyle FontStyle { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public TextTrimming TextTrimming { get; set; }
        public TextDecorationCollection TextDecorations { get; set; }
        public Thickness Padding { get; set; }
        public double LineHeight { get; set; }
        public double ActualWidthText { get { return Text.Length * FontSize / 2; } }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; } = Stretch.Uniform;

        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed { add { AddH("ImageFailed", value); } remove { RemoveH("ImageFailed", value); } }
        public event EventHandler<RoutedEventArgs> ImageOpened { add { AddH("ImageOpened", value); } remove { RemoveH("ImageOpened", value); } }
    }

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : Control
    {
        private string m_text = "";

        public string Text
        {
            get { return m_text; }
            set
            {
                string v = value ?? "";
                if (v == m_text) return;
                m_text = v;
                if (SelectionStart > m_text.Length) SelectionStart = m_text.Length;
                SelectionLength = 0;
                Raise("TextChanged", new TextChangedEventArgs { OriginalSource = this });
            }
        }

        public int SelectionStart { get; set; }
        public int SelectionLength { get; set; }
        public string SelectedText
        {
            get { return m_text.Substring(Math.Min(SelectionStart, m_text.Length), Math.Min(SelectionLength, Math.Max(0, m_text.Length - SelectionStart))); }
        }
        public InputScope InputScope { get; set; }
        public bool AcceptsReturn { get; set; }
        public bool IsReadOnly { get; set; }
        public int MaxLength { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public Brush SelectionBackground { get; set; }
        public Brush SelectionForeground { get; set; }
        public Brush CaretBrush { get; set; }

        public event TextChangedEventHandler TextChanged { add { AddH("TextChanged", value); } remove { RemoveH("TextChanged", value); } }
        public event RoutedEventHandler SelectionChanged { add { AddH("SelectionChanged", value); } remove { RemoveH("SelectionChanged", value); } }

        public void SelectAll()
        {
            Select(0, m_text.Length);
        }

        public void Select(int start, int length)
        {
            SelectionStart = start;
            SelectionLength = length;
            Raise("SelectionChanged", new RoutedEventArgs { OriginalSource = this });
        }
    }

    public class PasswordBox : Control
    {
        private string m_password = "";

        public string Password
        {
            get { return m_password; }
            set
            {
                m_password = value ?? "";
                Raise("PasswordChanged", new RoutedEventArgs { OriginalSource = this });
            }
        }

        /// <summary>
        /// PasswordChar defaults here to the null character, unlike Silverlight, whose PasswordBox
        /// masks with a filled circle when no PasswordChar is set.
        /// </summary>
        public char PasswordChar { get; set; }

        public event RoutedEventHandler PasswordChanged { add { AddH("PasswordChanged", value); } remove { RemoveH("PasswordChanged", value); } }

        /// <summary>
        /// SelectAll has an empty body in this stub and selects nothing, unlike Silverlight, where
        /// it selects the whole password.
        /// </summary>
        public void SelectAll() { }
    }

    public class Button : ButtonBase
    {
    }

    public class HyperlinkButton : ButtonBase
    {
        /// <summary>
        /// Clicking never follows NavigateUri in this stub; the click only raises Click and runs
        /// Command, unlike Silverlight, where a HyperlinkButton with a NavigateUri navigates to it
        /// when clicked.
        /// </summary>
        public Uri NavigateUri { get; set; }
        public string TargetName { get; set; }
    }

    public class CheckBox : ToggleButton
    {
    }

    public class RadioButton : ToggleButton
    {
        /// <summary>
        /// GroupName is only stored here, so checking one RadioButton does not uncheck the others
        /// in its group, unlike Silverlight, where buttons sharing a group (or a parent when no
        /// group is named) are mutually exclusive.
        /// </summary>
        public string GroupName { get; set; }
    }

    public class ProgressBar : RangeBase
    {
        public bool IsIndeterminate { get; set; }
    }

    public class Slider : RangeBase
    {
        public Orientation Orientation { get; set; }
    }

    public class ScrollViewer : ContentControl
    {
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; }
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; }
        public double VerticalOffset { get; private set; }
        public double HorizontalOffset { get; private set; }
        /// <summary>
        /// ScrollableHeight and ScrollableWidth are settable and not computed from content here,
        /// unlike Silverlight, where they are read-only and come from layout.
        /// </summary>
        public double ScrollableHeight { get; set; }
        public double ScrollableWidth { get; set; }
        public double ExtentHeight { get; set; }
        public double ViewportHeight { get; set; }

        /// <summary>
        /// The offset is stored as given, without being clamped, unlike Silverlight, which keeps it
        /// between 0 and the scrollable extent. For example, -50 or a value past ScrollableHeight
        /// is kept unchanged.
        /// </summary>
        public void ScrollToVerticalOffset(double offset) { VerticalOffset = offset; }
        public void ScrollToHorizontalOffset(double offset) { HorizontalOffset = offset; }
        public void UpdateLayout2() { }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        private readonly ItemCollection m_items;
        private IEnumerable m_itemsSource;
        internal readonly List<FrameworkElement> m_containers = new List<FrameworkElement>();

        public ItemsControl()
        {
            m_items = new ItemCollection(this);
        }

        public ItemCollection Items
        {
            get { return m_items; }
        }

        public DataTemplate ItemTemplate { get; set; }
        public ItemsPanelTemplate ItemsPanel { get; set; }
        public Style ItemContainerStyle { get; set; }
        public string DisplayMemberPath { get; set; }

        public IEnumerable ItemsSource
        {
            get { return m_itemsSource; }
            set
            {
                INotifyCollectionChanged old = m_itemsSource as INotifyCollectionChanged;
                if (old != null) old.CollectionChanged -= OnSourceChanged;
                m_itemsSource = value;
                INotifyCollectionChanged n = value as INotifyCollectionChanged;
                if (n != null) n.CollectionChanged += OnSourceChanged;
                m_items.Reload(value);
            }
        }

        private void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Dispatcher.CheckAccess()) m_items.Reload(m_itemsSource);
            else Dispatcher.BeginInvoke(() => m_items.Reload(m_itemsSource));
        }

        /// <summary>The items changed: one container a item, made from the ItemTemplate with the item as DataContext.</summary>
        internal virtual void OnItemsChanged()
        {
            foreach (FrameworkElement c in m_containers) Orphan(c);
            m_containers.Clear();
            foreach (object item in m_items)
            {
                FrameworkElement container = ContainerFor(item);
                m_containers.Add(container);
                Adopt(container);
            }
        }

        internal virtual FrameworkElement ContainerFor(object item)
        {
            if (item is FrameworkElement && ItemTemplate == null) return (FrameworkElement)item;
            FrameworkElement c = CreateContainer();
            if (c == null)
            {
                c = ItemTemplate != null ? ItemTemplate.LoadContent(null) : new TextBlock { Text = Convert.ToString(item) };
                c.IsNameScope = true;
                c.DataContext = item;
                return c;
            }
            ContentControl cc = (ContentControl)c;
            cc.DataContext = item;
            if (ItemTemplate != null)
            {
                FrameworkElement content = ItemTemplate.LoadContent(null);
                content.IsNameScope = true;
                cc.Content = content;
            }
            else
            {
                cc.Content = item is UIElement ? item : new TextBlock { Text = Convert.ToString(item) };
            }
            return cc;
        }

        internal virtual FrameworkElement CreateContainer()
        {
            return null;
        }

        public DependencyObject ContainerFromItem(object item)
        {
            int i = m_items.IndexOf(item);
            return i >= 0 && i < m_containers.Count ? m_containers[i] : null;
        }

        public DependencyObject ContainerFromIndex(int index)
        {
            return index >= 0 && index < m_containers.Count ? m_containers[index] : null;
        }

        /// <summary>Where the template shows the items (their visual parent); without one they hang under the control.</summary>
        internal ItemsPresenter m_presenter;

        internal override IEnumerable<UIElement> Children_()
        {
            if (m_templateRoot != null) yield return m_templateRoot;
            if (m_presenter != null) yield break;
            foreach (FrameworkElement c in m_containers) yield return c;
        }
    }

    /// <summary>Shows its ItemsControl's item containers inside the control's template.</summary>
    public class ItemsPresenter : FrameworkElement
    {
        internal ItemsControl Owner;

        internal override IEnumerable<UIElement> Children_()
        {
            if (Owner == null) yield break;
            foreach (FrameworkElement c in Owner.m_containers) yield return c;
        }
    }

    public class ItemCollection : ObservableCollection<object>
    {
        private readonly ItemsControl m_owner;
        private bool m_loading;

        internal ItemCollection(ItemsControl owner)
        {
            m_owner = owner;
        }

        internal void Reload(IEnumerable source)
        {
            m_loading = true;
            Clear();
            if (source != null)
            {
                foreach (object o in source) Add(o);
            }
            m_loading = false;
            m_owner.OnItemsChanged();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            base.OnCollectionChanged(e);
            if (!m_loading) m_owner.OnItemsChanged();
        }
    }

    public class ListBox : Selector
    {
        public ListBox()
        {
            // The phone's default template: the items in an ItemsPresenter inside a ScrollViewer.
            Template = new ControlTemplate
            {
                Factory = owner =>
                {
                    ItemsPresenter p = new ItemsPresenter { Owner = this };
                    m_presenter = p;
                    return new ScrollViewer { Content = p };
                }
            };
        }

        public SelectionMode SelectionMode { get; set; }
        /// <summary>
        /// SelectedItems builds a fresh list on each call with at most the one SelectedItem, and
        /// SelectionMode is never read, unlike Silverlight, where SelectedItems is a live
        /// collection that can hold several items in Multiple or Extended mode.
        /// </summary>
        public IList SelectedItems { get { return SelectedItem == null ? new List<object>() : new List<object> { SelectedItem }; } }

        internal override FrameworkElement CreateContainer()
        {
            return new ListBoxItem();
        }

        /// <summary>The phone wraps every item but a ListBoxItem, elements too (which keep their own DataContext).</summary>
        internal override FrameworkElement ContainerFor(object item)
        {
            if (item is ListBoxItem || !(item is UIElement) || ItemTemplate != null) return base.ContainerFor(item);
            return new ListBoxItem { Content = item };
        }

        /// <summary>
        /// ScrollIntoView has an empty body in this stub and scrolls nothing, unlike Silverlight,
        /// where it scrolls the list until the item's container is visible.
        /// </summary>
        public void ScrollIntoView(object item) { }
    }

    public class ListBoxItem : ContentControl
    {
        public bool IsSelected { get; set; }

        protected override void OnTap(GestureEventArgs e)
        {
        }

        internal override void OnRoutedEvent(string name, RoutedEventArgs args)
        {
            base.OnRoutedEvent(name, args);
            if (name == "Tap" && !((GestureEventArgs)args).Handled)
            {
                Selector owner = ParentElement as Selector;
                if (owner != null) owner.SelectedIndex = owner.m_containers.IndexOf(this);
            }
        }
    }

    public class ComboBox : Selector
    {
    }

    [ContentProperty("Child")]
    public class ViewBox : Border
    {
    }
}

namespace System.Windows.Controls.Primitives
{
    using System.Windows.Controls;

    public class ButtonBase : ContentControl
    {
        /// <summary>
        /// ClickMode is stored but never read. A click always comes from a Tap, whatever the mode,
        /// unlike Silverlight, where Press and Hover make the button click on press or on pointer
        /// enter.
        /// </summary>
        public ClickMode ClickMode { get; set; }
        public System.Windows.Input.ICommand Command { get; set; }
        public object CommandParameter { get; set; }
        public bool IsPressed { get; set; }

        public event RoutedEventHandler Click { add { AddH("Click", value); } remove { RemoveH("Click", value); } }

        protected virtual void OnClick()
        {
            Raise("Click", new RoutedEventArgs { OriginalSource = this });
            if (Command != null && Command.CanExecute(CommandParameter)) Command.Execute(CommandParameter);
        }

        /// <summary>A tap on the button or inside it clicks it (once, the innermost button).</summary>
        internal override void OnRoutedEvent(string name, RoutedEventArgs args)
        {
            base.OnRoutedEvent(name, args);
            if (name == "Tap" && IsEnabled && !(args is ClickedMarker))
            {
                GestureEventArgs g = (GestureEventArgs)args;
                if (!g.ClickDone)
                {
                    g.ClickDone = true;
                    OnClick();
                }
            }
        }

        internal class ClickedMarker : RoutedEventArgs
        {
        }
    }

    public class ToggleButton : ButtonBase
    {
        private bool? m_isChecked = false;

        public bool? IsChecked
        {
            get { return m_isChecked; }
            set
            {
                if (m_isChecked == value) return;
                m_isChecked = value;
                Raise(value == true ? "Checked" : value == false ? "Unchecked" : "Indeterminate", new RoutedEventArgs { OriginalSource = this });
            }
        }

        public bool IsThreeState { get; set; }

        public event RoutedEventHandler Checked { add { AddH("Checked", value); } remove { RemoveH("Checked", value); } }
        public event RoutedEventHandler Unchecked { add { AddH("Unchecked", value); } remove { RemoveH("Unchecked", value); } }
        public event RoutedEventHandler Indeterminate { add { AddH("Indeterminate", value); } remove { RemoveH("Indeterminate", value); } }

        /// <summary>
        /// IsThreeState is ignored here, so a click goes false→true, true→false and null→true.
        /// Silverlight instead cycles false→true→null→false when IsThreeState is set. Because
        /// RadioButton inherits this, clicking a checked RadioButton unchecks it, unlike
        /// Silverlight, where it stays checked.
        /// </summary>
        protected override void OnClick()
        {
            IsChecked = IsChecked != true;
            base.OnClick();
        }
    }

    public class RangeBase : Control
    {
        private double m_value;

        public double Minimum { get; set; }
        public double Maximum { get; set; } = 1;
        /// <summary>
        /// SmallChange and LargeChange default to 0 here, unlike Silverlight, whose defaults are
        /// 0.1 and 1.
        /// </summary>
        public double SmallChange { get; set; }
        public double LargeChange { get; set; }

        public double Value
        {
            get { return m_value; }
            // Value is stored as given and is not coerced into the Minimum..Maximum range, unlike
            // Silverlight's RangeBase. For example, setting 5 with the default Maximum of 1 keeps
            // 5 here, where Silverlight would yield 1.
            set
            {
                double old = m_value;
                m_value = value;
                if (old != value) Raise("ValueChanged", new RoutedPropertyChangedEventArgs<double>(old, value) { OriginalSource = this });
            }
        }

        public event RoutedPropertyChangedEventHandler<double> ValueChanged { add { AddH("ValueChanged", value); } remove { RemoveH("ValueChanged", value); } }
    }

    public class Selector : ItemsControl
    {
        private int m_selectedIndex = -1;

        public event SelectionChangedEventHandler SelectionChanged { add { AddH("SelectionChanged", value); } remove { RemoveH("SelectionChanged", value); } }

        public int SelectedIndex
        {
            get { return m_selectedIndex; }
            set
            {
                if (value < -1 || value >= Items.Count) throw new ArgumentOutOfRangeException("value");
                if (value == m_selectedIndex) return;
                object old = SelectedItem;
                m_selectedIndex = value;
                for (int i = 0; i < m_containers.Count; i++)
                {
                    ListBoxItem li = m_containers[i] as ListBoxItem;
                    if (li != null) li.IsSelected = i == value;
                }
                OnSelectionChanged(new SelectionChangedEventArgs(old == null ? new List<object>() : new List<object> { old },
                    value < 0 ? new List<object>() : new List<object> { Items[value] }) { OriginalSource = this });
            }
        }

        public object SelectedItem
        {
            get { return m_selectedIndex >= 0 && m_selectedIndex < Items.Count ? Items[m_selectedIndex] : null; }
            set { SelectedIndex = value == null ? -1 : Items.IndexOf(value); }
        }

        protected virtual void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            Raise("SelectionChanged", e);
        }

        internal override void OnItemsChanged()
        {
            base.OnItemsChanged();
            if (m_selectedIndex >= Items.Count)
            {
                m_selectedIndex = -1;
            }
        }
    }

    [ContentProperty("Child")]
    public class Popup : FrameworkElement
    {
        private UIElement m_child;
        private bool m_isOpen;

        /// <summary>The popups that are open now (the host shows them over the page).</summary>
        public static readonly List<Popup> OpenPopups = new List<Popup>();

        public UIElement Child
        {
            get { return m_child; }
            set
            {
                Orphan(m_child);
                m_child = value;
                Adopt(value);
            }
        }

        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }

        public bool IsOpen
        {
            get { return m_isOpen; }
            set
            {
                if (m_isOpen == value) return;
                m_isOpen = value;
                lock (OpenPopups)
                {
                    if (value) OpenPopups.Add(this);
                    else OpenPopups.Remove(this);
                }
                if (value)
                {
                    if (!IsLoadedInTree) LoadTree(this);
                    Raise("Opened", EventArgs.Empty);
                }
                else
                {
                    if (ParentElement == null) UnloadTree(this);
                    Raise("Closed", EventArgs.Empty);
                }
            }
        }

        public event EventHandler Opened { add { AddH("Opened", value); } remove { RemoveH("Opened", value); } }
        public event EventHandler Closed { add { AddH("Closed", value); } remove { RemoveH("Closed", value); } }

        internal override IEnumerable<UIElement> Children_()
        {
            if (m_child != null) yield return m_child;
        }
    }

    public class Thumb : Control
    {
    }
}

namespace System.Windows.Documents
{
    public class Inline : DependencyObject
    {
        public Brush Foreground { get; set; }
        public double FontSize { get; set; }
        public FontWeight FontWeight { get; set; }
    }

    [System.Windows.Markup.ContentProperty("Text")]
    public class Run : Inline
    {
        public string Text { get; set; }
    }

    public class LineBreak : Inline
    {
    }
}
