// Stand-in for Silverlight's styles, templates, resources and bindings (System.Windows, System.Windows.Markup,
// System.Windows.Data) and the phone theme's resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media;

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }

    public class XamlParseException : Exception
    {
        public XamlParseException(string message) : base(message) { }
        public XamlParseException(string message, Exception inner) : base(message, inner) { }
    }

    public static class XamlReader
    {
        /// <summary>Creates the objects a XAML text describes.</summary>
        public static object Load(string xaml)
        {
            return XamlLoader.Load(xaml, null, null);
        }
    }
}

namespace System.Windows
{
    using System.Windows.Markup;

    public class Setter : DependencyObject
    {
        public object Property { get; set; }
        public object Value { get; set; }
    }

    [ContentProperty("Setters")]
    public class Style : DependencyObject
    {
        public Style() { }
        public Style(Type targetType) { TargetType = targetType; }

        public Type TargetType { get; set; }
        public Style BasedOn { get; set; }
        public List<Setter> Setters { get; } = new List<Setter>();

        /// <summary>Sets each setter's property, leaving the values set on the element itself.</summary>
        internal void ApplyTo(object target, bool defaultStyle)
        {
            if (BasedOn != null) BasedOn.ApplyTo(target, defaultStyle);
            foreach (Setter s in Setters)
            {
                string name = s.Property is DependencyProperty ? ((DependencyProperty)s.Property).Name : Convert.ToString(s.Property);
                if (XamlLoader.IsLocallySet(target, name)) continue;
                XamlLoader.SetProperty(target, name, s.Value, null);
            }
        }
    }

    public abstract class FrameworkTemplate : DependencyObject
    {
        internal Func<FrameworkElement, FrameworkElement> Factory;

        internal FrameworkElement Build(FrameworkElement templatedParent)
        {
            return Factory == null ? null : Factory(templatedParent);
        }
    }

    public class ControlTemplate : FrameworkTemplate
    {
        public Type TargetType { get; set; }

        internal FrameworkElement LoadContent(FrameworkElement templatedParent)
        {
            return Build(templatedParent);
        }
    }

    public class DataTemplate : FrameworkTemplate
    {
        public DependencyObject LoadContent()
        {
            return Build(null);
        }

        internal FrameworkElement LoadContent(FrameworkElement templatedParent)
        {
            return Build(templatedParent);
        }
    }

    public class ItemsPanelTemplate : FrameworkTemplate
    {
    }

    public class ResourceDictionary : IEnumerable
    {
        private readonly Dictionary<object, object> m_items = new Dictionary<object, object>();

        /// <summary>The element whose Resources this is: a missing key is looked up on its parents, the app and the theme.</summary>
        internal FrameworkElement Owner;

        /// <summary>The application's resources, which include the phone theme's.</summary>
        internal bool IsApplicationDictionary;

        /// <summary>
        /// Setting Source loads nothing in this stub, unlike Silverlight, which fills the
        /// dictionary from the XAML at that URI.
        /// </summary>
        public Uri Source { get; set; }
        public List<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();

        public object this[object key]
        {
            get
            {
                object v;
                if (m_items.TryGetValue(key, out v)) return v;
                foreach (ResourceDictionary d in MergedDictionaries)
                {
                    if (d.Contains(key)) return d[key];
                }
                if (Owner != null) return Owner.FindResource(key);
                return IsApplicationDictionary ? ThemeResources.Get(key) : null;
            }
            set { m_items[key] = value; }
        }

        public void Add(object key, object value)
        {
            m_items.Add(key, value);
        }

        public bool Contains(object key)
        {
            if (m_items.ContainsKey(key)) return true;
            foreach (ResourceDictionary d in MergedDictionaries)
            {
                if (d.Contains(key)) return true;
            }
            return false;
        }

        public bool Remove(object key)
        {
            return m_items.Remove(key);
        }

        public int Count
        {
            get { return m_items.Count; }
        }

        public ICollection Keys
        {
            get { return m_items.Keys; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_items.GetEnumerator();
        }
    }

    public class PropertyPath
    {
        public PropertyPath(string path) { Path = path; }
        public PropertyPath(object parameter) { Path = parameter is DependencyProperty ? ((DependencyProperty)parameter).Name : Convert.ToString(parameter); }
        public string Path { get; private set; }
    }

    /// <summary>The phone theme's resources (dark theme): brushes, colours, font sizes, text styles, margins.</summary>
    public static class ThemeResources
    {
        private static readonly Dictionary<string, object> s_named = new Dictionary<string, object>();
        private static readonly Dictionary<Assembly, ResourceDictionary> s_generic = new Dictionary<Assembly, ResourceDictionary>();

        public static object Get(object key)
        {
            string k = key as string;
            if (k == null || !k.StartsWith("Phone")) return null;
            lock (s_named)
            {
                object v;
                if (!s_named.TryGetValue(k, out v)) s_named[k] = v = Make(k);
                return v;
            }
        }

        private static Color ColorOf(string k)
        {
            // The accent is fixed to one blue here, whereas the phone theme follows the accent
            // colour the user picks.
            if (k.Contains("Accent")) return Color.FromArgb(255, 0x1B, 0xA1, 0xE2);
            if (k.Contains("Background") && !k.Contains("Contrast")) return Colors.Black;
            if (k.Contains("Contrast")) return Colors.White;
            if (k.Contains("Chrome")) return Color.FromArgb(255, 0x1F, 0x1F, 0x1F);
            if (k.Contains("Disabled") || k.Contains("Subtle") || k.Contains("Inactive")) return Color.FromArgb(255, 0x99, 0x99, 0x99);
            if (k.Contains("TextBox")) return Color.FromArgb(0xBF, 255, 255, 255);
            return Colors.White;
        }

        private static object Make(string k)
        {
            if (k.EndsWith("Brush")) return new SolidColorBrush(ColorOf(k));
            if (k.EndsWith("Color")) return ColorOf(k);
            if (k == "PhoneDarkThemeVisibility") return Visibility.Visible;
            if (k == "PhoneLightThemeVisibility") return Visibility.Collapsed;
            if (k.EndsWith("Opacity")) return 1.0;
            if (k.StartsWith("PhoneFontSize"))
            {
                switch (k.Substring("PhoneFontSize".Length))
                {
                    case "Small": return 18.667;
                    case "Normal": return 20.0;
                    case "Medium": return 22.667;
                    case "MediumLarge": return 25.333;
                    case "Large": return 32.0;
                    case "ExtraLarge": return 42.667;
                    case "ExtraExtraLarge": return 72.0;
                    default: return 20.0;
                }
            }
            if (k.StartsWith("PhoneFontFamily")) return new FontFamily("Segoe WP");
            // Every key ending in Style gives an empty TextBlock style here, while the phone
            // theme's text styles carry setters for font family, font size, foreground and margin.
            if (k.EndsWith("Style")) return new Style(typeof(TextBlock));
            // All margin, overhang and thickness keys share 12,0,12,0 in this stub, while the
            // phone theme gives them differing values, such as 12 on all four sides for
            // PhoneMargin.
            if (k.EndsWith("Margin") || k.EndsWith("Overhang") || k.EndsWith("Thickness")) return new Thickness(12, 0, 12, 0);
            return null;
        }

        /// <summary>The default style of a control type: the Style for that type in its assembly's themes/generic.xaml.</summary>
        internal static Style DefaultStyle(Type t)
        {
            ResourceDictionary d;
            lock (s_generic)
            {
                if (!s_generic.TryGetValue(t.Assembly, out d))
                {
                    d = null;
                    string text = Application.ReadResourceText(t.Assembly, "themes/generic.xaml");
                    if (text != null) d = XamlLoader.Load(text, null, t.Assembly) as ResourceDictionary;
                    s_generic[t.Assembly] = d;
                }
            }
            return d == null ? null : d[t] as Style;
        }
    }
}

namespace System.Windows.Data
{
    public enum BindingMode { OneWay, OneTime, TwoWay }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public class Binding
    {
        public Binding() { }
        public Binding(string path) { Path = new PropertyPath(path); }

        public PropertyPath Path { get; set; }
        public object Source { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
        public CultureInfo ConverterCulture { get; set; }
        public BindingMode Mode { get; set; }
        public string ElementName { get; set; }
        public string StringFormat { get; set; }
        public object FallbackValue { get; set; }
        public object TargetNullValue { get; set; }
    }

    /// <summary>One binding on one element property: reads the path from the source or DataContext and follows
    /// INotifyPropertyChanged.</summary>
    public class BindingExpression
    {
        private readonly FrameworkElement m_target;
        private readonly Binding m_binding;
        private INotifyPropertyChanged m_listening;

        internal BindingExpression(FrameworkElement target, string property, Binding binding)
        {
            m_target = target;
            Property = property;
            m_binding = binding;
        }

        internal string Property { get; private set; }

        public Binding ParentBinding
        {
            get { return m_binding; }
        }

        public object DataItem
        {
            get { return m_binding.Source ?? m_target.DataContext; }
        }

        /// <summary>
        /// Empty in this stub, so nothing is ever written back to the source, Mode TwoWay included,
        /// unlike Silverlight, where UpdateSource pushes the target property's value to the source.
        /// </summary>
        public void UpdateSource()
        {
        }

        internal void Update()
        {
            object source = m_binding.Source;
            if (source == null && m_binding.ElementName != null) source = m_target.FindName(m_binding.ElementName);
            if (source == null) source = m_target.DataContext;
            string path = m_binding.Path == null ? "" : m_binding.Path.Path;
            if (source == null && path.Length > 0) return;
            object value = source;
            object owner = null;
            string last = null;
            foreach (string part in path.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (value == null) break;
                owner = value;
                last = part;
                PropertyInfo p = value.GetType().GetProperty(part);
                if (p != null)
                {
                    value = p.GetValue(value);
                    continue;
                }
                FieldInfo f = value.GetType().GetField(part);
                value = f != null ? f.GetValue(value) : null;
            }
            Listen(owner as INotifyPropertyChanged);
            PropertyInfo tp = m_target.GetType().GetProperty(Property);
            Type targetType = tp != null ? tp.PropertyType : typeof(object);
            if (m_binding.Converter != null)
            {
                value = m_binding.Converter.Convert(value, targetType, m_binding.ConverterParameter, m_binding.ConverterCulture ?? CultureInfo.CurrentCulture);
            }
            // FallbackValue is never applied here, so a path that fails gives null, whereas
            // Silverlight uses FallbackValue when the path can't be resolved.
            if (value == null && m_binding.TargetNullValue != null) value = m_binding.TargetNullValue;
            if (m_binding.StringFormat != null) value = string.Format(m_binding.StringFormat, value);
            XamlLoader.SetProperty(m_target, Property, value, null);
        }

        private void Listen(INotifyPropertyChanged source)
        {
            if (source == m_listening) return;
            if (m_listening != null) m_listening.PropertyChanged -= OnSourceChanged;
            m_listening = source;
            if (source != null) source.PropertyChanged += OnSourceChanged;
        }

        private void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (m_target.Dispatcher.CheckAccess()) Update();
            else m_target.Dispatcher.BeginInvoke(Update);
        }
    }
}
