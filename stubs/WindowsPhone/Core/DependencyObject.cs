// Stand-in for Silverlight's System.Windows core types: DependencyObject, DependencyProperty, routed events,
// UIElement and FrameworkElement (element tree, names, DataContext and bindings, Loaded, templates). No layout or drawing:
// properties hold values; events are raised by the code or by the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }
        public PropertyMetadata(PropertyChangedCallback callback) : this(null, callback) { }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback callback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = callback;
        }

        public object DefaultValue { get; private set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        public DependencyPropertyChangedEventArgs(DependencyProperty p, object oldValue, object newValue)
        {
            Property = p;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public class DependencyProperty
    {
        public static readonly object UnsetValue = new object();

        public string Name { get; private set; }
        public Type PropertyType { get; private set; }
        public Type OwnerType { get; private set; }
        internal PropertyMetadata Metadata;

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            return new DependencyProperty { Name = name, PropertyType = propertyType, OwnerType = ownerType, Metadata = metadata };
        }

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata metadata)
        {
            return Register(name, propertyType, ownerType, metadata);
        }

        internal object DefaultValue
        {
            get
            {
                if (Metadata != null && Metadata.DefaultValue != null) return Metadata.DefaultValue;
                return PropertyType.IsValueType ? Activator.CreateInstance(PropertyType) : null;
            }
        }
    }

    public class DependencyObject
    {
        internal static readonly Dispatcher UIDispatcher = new Dispatcher();
        private Dictionary<DependencyProperty, object> m_values;

        public Dispatcher Dispatcher
        {
            get { return UIDispatcher; }
        }

        public bool CheckAccess()
        {
            return UIDispatcher.CheckAccess();
        }

        public object GetValue(DependencyProperty dp)
        {
            object v;
            if (m_values != null && m_values.TryGetValue(dp, out v)) return v;
            return dp.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            if (m_values == null) m_values = new Dictionary<DependencyProperty, object>();
            object old = GetValue(dp);
            m_values[dp] = value;
            if (!Equals(old, value) && dp.Metadata != null && dp.Metadata.PropertyChangedCallback != null)
            {
                dp.Metadata.PropertyChangedCallback(this, new DependencyPropertyChangedEventArgs(dp, old, value));
            }
        }

        public void ClearValue(DependencyProperty dp)
        {
            // Drops the local value without calling the property's changed callback, unlike
            // Silverlight, which calls it when clearing the value changes the property's effective
            // value.
            if (m_values != null) m_values.Remove(dp);
        }

        public object ReadLocalValue(DependencyProperty dp)
        {
            object v;
            return m_values != null && m_values.TryGetValue(dp, out v) ? v : DependencyProperty.UnsetValue;
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum TextAlignment { Center, Left, Right, Justify }
    public enum TextWrapping { Wrap, NoWrap }
    public enum FlowDirection { LeftToRight, RightToLeft }
    public enum TextTrimming { None, WordEllipsis }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct CornerRadius
    {
        public CornerRadius(double uniform) : this() { TopLeft = TopRight = BottomRight = BottomLeft = uniform; }
        public double TopLeft { get; set; }
        public double TopRight { get; set; }
        public double BottomRight { get; set; }
        public double BottomLeft { get; set; }
    }

    public struct Point
    {
        public Point(double x, double y) : this() { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height) : this() { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height) : this() { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) : this() { TimeSpan = timeSpan; HasTimeSpan = true; }
        public TimeSpan TimeSpan { get; private set; }
        public bool HasTimeSpan { get; private set; }
        public static implicit operator Duration(TimeSpan t) { return new Duration(t); }
    }

    public struct GridLength
    {
        public GridLength(double value) : this(value, GridUnitType.Pixel) { }
        public GridLength(double value, GridUnitType type) : this() { Value = value; GridUnitType = type; }
        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }
        public static GridLength Auto { get { return new GridLength(1, GridUnitType.Auto); } }
    }

    public enum GridUnitType { Auto, Pixel, Star }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue) { OldValue = oldValue; NewValue = newValue; }
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }

    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        public Size NewSize { get; set; }
        public Size PreviousSize { get; set; }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class UIElement : DependencyObject
    {
        private readonly Dictionary<string, Delegate> m_handlers = new Dictionary<string, Delegate>();
        internal UIElement m_parent;

        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1.0;
        public bool IsHitTestVisible { get; set; } = true;
        public Transform RenderTransform { get; set; }
        public Point RenderTransformOrigin { get; set; }
        public Projection Projection { get; set; }
        public Brush OpacityMask { get; set; }
        public Geometry Clip { get; set; }
        public CacheMode CacheMode { get; set; }
        public bool UseLayoutRounding { get; set; }
        public Size DesiredSize { get; set; }
        public Size RenderSize { get; set; }
        public bool AllowDrop { get; set; }
        public System.Windows.Input.ManipulationModes ManipulationMode { get; set; }

        internal void AddH(string name, Delegate d)
        {
            Delegate old;
            m_handlers.TryGetValue(name, out old);
            m_handlers[name] = Delegate.Combine(old, d);
        }

        internal void RemoveH(string name, Delegate d)
        {
            Delegate old;
            if (m_handlers.TryGetValue(name, out old)) m_handlers[name] = Delegate.Remove(old, d);
        }

        internal bool HasHandler(string name)
        {
            Delegate d;
            return m_handlers.TryGetValue(name, out d) && d != null;
        }

        /// <summary>Calls this element's handlers of the event.</summary>
        internal void Raise(string name, object args)
        {
            Delegate d;
            if (m_handlers.TryGetValue(name, out d) && d != null)
            {
                foreach (Delegate one in d.GetInvocationList())
                {
                    try
                    {
                        one.DynamicInvoke(this, args);
                    }
                    catch (TargetInvocationException e)
                    {
                        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    }
                }
            }
        }

        /// <summary>Raises a routed event here and on each parent until a handler marks it handled.</summary>
        public void RaiseBubbling(string name, RoutedEventArgs args)
        {
            if (args.OriginalSource == null) args.OriginalSource = this;
            for (UIElement e = this; e != null; e = e.m_parent)
            {
                e.OnRoutedEvent(name, args);
                e.Raise(name, args);
                if (RoutedHook != null) RoutedHook(e, name, args);
                PropertyInfo handled = args.GetType().GetProperty("Handled");
                if (handled != null && (bool)handled.GetValue(args)) break;
            }
        }

        /// <summary>Sees each routed event on each element it passes (the Toolkit's gesture listeners).</summary>
        public static Action<UIElement, string, RoutedEventArgs> RoutedHook;

        /// <summary>Lets a control react to a routed event passing through it (a button's click on tap).</summary>
        internal virtual void OnRoutedEvent(string name, RoutedEventArgs args)
        {
        }

        public event EventHandler<GestureEventArgs> Tap { add { AddH("Tap", value); } remove { RemoveH("Tap", value); } }
        public event EventHandler<GestureEventArgs> DoubleTap { add { AddH("DoubleTap", value); } remove { RemoveH("DoubleTap", value); } }
        public event EventHandler<GestureEventArgs> Hold { add { AddH("Hold", value); } remove { RemoveH("Hold", value); } }
        public event KeyEventHandler KeyUp { add { AddH("KeyUp", value); } remove { RemoveH("KeyUp", value); } }
        public event KeyEventHandler KeyDown { add { AddH("KeyDown", value); } remove { RemoveH("KeyDown", value); } }
        public event RoutedEventHandler GotFocus { add { AddH("GotFocus", value); } remove { RemoveH("GotFocus", value); } }
        public event RoutedEventHandler LostFocus { add { AddH("LostFocus", value); } remove { RemoveH("LostFocus", value); } }
        public event MouseButtonEventHandler MouseLeftButtonDown { add { AddH("MouseLeftButtonDown", value); } remove { RemoveH("MouseLeftButtonDown", value); } }
        public event MouseButtonEventHandler MouseLeftButtonUp { add { AddH("MouseLeftButtonUp", value); } remove { RemoveH("MouseLeftButtonUp", value); } }
        public event MouseEventHandler MouseMove { add { AddH("MouseMove", value); } remove { RemoveH("MouseMove", value); } }
        public event MouseEventHandler MouseEnter { add { AddH("MouseEnter", value); } remove { RemoveH("MouseEnter", value); } }
        public event MouseEventHandler MouseLeave { add { AddH("MouseLeave", value); } remove { RemoveH("MouseLeave", value); } }
        public event EventHandler<ManipulationStartedEventArgs> ManipulationStarted { add { AddH("ManipulationStarted", value); } remove { RemoveH("ManipulationStarted", value); } }
        public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta { add { AddH("ManipulationDelta", value); } remove { RemoveH("ManipulationDelta", value); } }
        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted { add { AddH("ManipulationCompleted", value); } remove { RemoveH("ManipulationCompleted", value); } }

        public void UpdateLayout() { }
        public void InvalidateArrange() { }
        public void InvalidateMeasure() { }
        public void Measure(Size availableSize) { }
        public void Arrange(Rect finalRect) { }

        public GeneralTransform TransformToVisual(UIElement visual)
        {
            // Returns a new MatrixTransform and ignores the element passed in, unlike Silverlight,
            // which returns the transform from this element's coordinates to that element's.
            return new MatrixTransform();
        }

        /// <summary>
        /// Always reports success in this stub, unlike Silverlight, which returns false when the
        /// capture is not granted.
        /// </summary>
        public bool CaptureMouse() { return true; }
        public void ReleaseMouseCapture() { }

        /// <summary>The element's children in the tree (panel children, content, template root, item containers).</summary>
        internal virtual IEnumerable<UIElement> Children_()
        {
            yield break;
        }

        internal UIElement ParentElement
        {
            get { return m_parent; }
        }
    }

    public class FrameworkElement : UIElement
    {
        private object m_dataContext;
        private bool m_hasDataContext;
        private ResourceDictionary m_resources;
        private List<BindingExpression> m_bindings;
        internal bool IsNameScope;
        internal bool m_loaded;
        internal UIElement m_templateRoot;

        public string Name { get; set; }
        public object Tag { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public double MaxWidth { get; set; } = double.PositiveInfinity;
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        /// <summary>
        /// Gives Width or Height when set and a fixed 480 by 800 otherwise, unlike Silverlight,
        /// which reports the size from the last layout pass and 0 before any layout has run.
        /// </summary>
        public double ActualWidth { get { return double.IsNaN(Width) ? 480 : Width; } }
        public double ActualHeight { get { return double.IsNaN(Height) ? 800 : Height; } }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public FlowDirection FlowDirection { get; set; }
        private Style m_style;
        private Dictionary<string, object> m_names;

        public Style Style
        {
            get { return m_style; }
            set
            {
                m_style = value;
                if (value != null) value.ApplyTo(this, false);
            }
        }

        public System.Globalization.CultureInfo Language { get; set; }
        public Cursor Cursor { get; set; }

        public DependencyObject Parent
        {
            get { return m_parent; }
        }

        public ResourceDictionary Resources
        {
            get { return m_resources ?? (m_resources = new ResourceDictionary { Owner = this }); }
            set { m_resources = value; }
        }

        public object DataContext
        {
            get
            {
                if (m_hasDataContext) return m_dataContext;
                for (UIElement p = m_parent; p != null; p = p.ParentElement)
                {
                    FrameworkElement fe = p as FrameworkElement;
                    if (fe != null && fe.m_hasDataContext) return fe.m_dataContext;
                }
                return null;
            }
            set
            {
                m_dataContext = value;
                m_hasDataContext = true;
                RefreshBindings();
            }
        }

        public event RoutedEventHandler Loaded { add { AddH("Loaded", value); } remove { RemoveH("Loaded", value); } }
        public event RoutedEventHandler Unloaded { add { AddH("Unloaded", value); } remove { RemoveH("Unloaded", value); } }
        public event EventHandler LayoutUpdated { add { AddH("LayoutUpdated", value); } remove { RemoveH("LayoutUpdated", value); } }
        public event SizeChangedEventHandler SizeChanged { add { AddH("SizeChanged", value); } remove { RemoveH("SizeChanged", value); } }
        public event EventHandler<ValidationErrorEventArgs> BindingValidationError { add { AddH("BindingValidationError", value); } remove { RemoveH("BindingValidationError", value); } }

        /// <summary>Finds a named element in this element's name scope (the XAML it was loaded with).</summary>
        public object FindName(string name)
        {
            UIElement scope = this;
            while (!(scope is FrameworkElement && ((FrameworkElement)scope).IsNameScope) && scope.ParentElement != null)
            {
                scope = scope.ParentElement;
            }
            object named;
            FrameworkElement root = scope as FrameworkElement;
            if (root != null && root.m_names != null && root.m_names.TryGetValue(name, out named)) return named;
            return FindInScope(scope, name, true);
        }

        /// <summary>Records a name of this element's scope (XAML x:Name of objects that are not in the tree, such as storyboards).</summary>
        public void RegisterName(string name, object scopedElement)
        {
            if (m_names == null) m_names = new Dictionary<string, object>();
            m_names[name] = scopedElement;
        }

        internal static FrameworkElement FindInScope(UIElement e, string name, bool top)
        {
            FrameworkElement fe = e as FrameworkElement;
            if (fe != null && fe.Name == name) return fe;
            if (!top && fe != null && fe.IsNameScope) return null;
            foreach (UIElement c in e.Children_())
            {
                if (c == null) continue;
                FrameworkElement found = FindInScope(c, name, false);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Resource lookup: this element, its parents, the application, the phone theme.</summary>
        internal object FindResource(object key)
        {
            for (UIElement e = this; e != null; e = e.ParentElement)
            {
                FrameworkElement fe = e as FrameworkElement;
                if (fe != null && fe.m_resources != null && fe.m_resources.Contains(key)) return fe.m_resources[key];
            }
            if (Application.Current != null && Application.Current.Resources.Contains(key)) return Application.Current.Resources[key];
            return ThemeResources.Get(key);
        }

        public void SetBinding(DependencyProperty dp, Binding binding)
        {
            AddBinding(dp.Name, binding);
        }

        internal void AddBinding(string property, Binding binding)
        {
            if (m_bindings == null) m_bindings = new List<BindingExpression>();
            m_bindings.RemoveAll(b => b.Property == property);
            BindingExpression be = new BindingExpression(this, property, binding);
            m_bindings.Add(be);
            be.Update();
        }

        public BindingExpression GetBindingExpression(DependencyProperty dp)
        {
            return m_bindings == null ? null : m_bindings.Find(b => b.Property == dp.Name);
        }

        /// <summary>Re-reads the bindings here and below (the DataContext changed, or the element joined a tree).</summary>
        internal void RefreshBindings()
        {
            if (m_bindings != null)
            {
                foreach (BindingExpression b in m_bindings.ToArray()) b.Update();
            }
            foreach (UIElement c in Children_())
            {
                FrameworkElement fe = c as FrameworkElement;
                if (fe != null && !fe.m_hasDataContext) fe.RefreshBindings();
            }
        }

        /// <summary>Puts a child under this element: parent link, bindings, and Loaded when the tree is shown.</summary>
        internal void Adopt(UIElement child)
        {
            if (child == null) return;
            child.m_parent = this;
            FrameworkElement fe = child as FrameworkElement;
            if (fe != null)
            {
                fe.RefreshBindings();
                if (m_loaded && !fe.m_loaded)
                {
                    Dispatcher.BeginInvoke(() => { if (fe.m_parent != null && !fe.m_loaded) LoadTree(fe); });
                }
            }
        }

        internal void Orphan(UIElement child)
        {
            if (child == null) return;
            if (child.m_parent == this) child.m_parent = null;
            FrameworkElement fe = child as FrameworkElement;
            if (fe != null && fe.m_loaded) UnloadTree(fe);
        }

        /// <summary>The phone's first layout pass on a shown tree: templates applied, then Loaded, parents first.</summary>
        public static void LoadTree(UIElement e)
        {
            FrameworkElement fe = e as FrameworkElement;
            Control c = e as Control;
            if (c != null) c.ApplyTemplate();
            if (fe != null && !fe.m_loaded)
            {
                fe.m_loaded = true;
                fe.Raise("Loaded", new RoutedEventArgs { OriginalSource = fe });
            }
            foreach (UIElement child in new List<UIElement>(e.Children_()))
            {
                if (child != null) LoadTree(child);
            }
            if (fe != null) fe.Raise("LayoutUpdated", EventArgs.Empty);
        }

        public static void UnloadTree(UIElement e)
        {
            FrameworkElement fe = e as FrameworkElement;
            if (fe != null && fe.m_loaded)
            {
                fe.m_loaded = false;
                fe.Raise("Unloaded", new RoutedEventArgs { OriginalSource = fe });
            }
            foreach (UIElement child in new List<UIElement>(e.Children_()))
            {
                if (child != null) UnloadTree(child);
            }
        }

        internal bool IsLoadedInTree
        {
            get { return m_loaded; }
        }

        internal override IEnumerable<UIElement> Children_()
        {
            if (m_templateRoot != null) yield return m_templateRoot;
        }
    }

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        public Exception ErrorException { get; set; }
    }

    public class ValidationErrorEventArgs : RoutedEventArgs
    {
    }
}
