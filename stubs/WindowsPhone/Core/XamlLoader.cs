// Stand-in for Silverlight's XAML parser (behind XamlReader.Load and Application.LoadComponent): creates elements by
// XML namespace, sets properties with simple conversions, property elements, content properties, x:Name, resources,
// {StaticResource}, {Binding} with Converter, events wired to the root's methods, Style / ControlTemplate / DataTemplate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace System.Windows
{
    public static class XamlLoader
    {
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";

        private static readonly string[] s_presentationNamespaces =
        {
            "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Shapes", "System.Windows.Media",
            "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Documents", "System.Windows",
            "System.Windows.Data", "System.Windows.Input", "Microsoft.Phone.Controls", "Microsoft.Phone.Shell"
        };

        private static readonly Dictionary<string, Type> s_types = new Dictionary<string, Type>();
        private static readonly ConditionalWeakTable<object, HashSet<string>> s_local = new ConditionalWeakTable<object, HashSet<string>>();

        private class Context
        {
            public object Root;
            public Assembly Assembly;
            public FrameworkElement NameScope;
            public List<ResourceDictionary> Resources = new List<ResourceDictionary>();
            public FrameworkElement TemplatedParent;
        }

        /// <summary>Loads XAML text; with a root, the document element's properties and children go onto it.</summary>
        public static object Load(string xaml, object root, Assembly assembly)
        {
            XDocument doc = XDocument.Parse(xaml);
            Context ctx = new Context { Root = root, Assembly = assembly ?? Application.AppAssembly };
            object result = Create(doc.Root, ctx, root);
            FrameworkElement fe = result as FrameworkElement;
            if (fe != null) fe.IsNameScope = true;
            return result;
        }

        internal static bool IsLocallySet(object target, string property)
        {
            HashSet<string> set;
            return s_local.TryGetValue(target, out set) && set.Contains(property);
        }

        private static void MarkLocal(object target, string property)
        {
            s_local.GetOrCreateValue(target).Add(property);
        }

        private static object Create(XElement e, Context ctx, object existing)
        {
            Type type = existing != null ? existing.GetType() : ResolveType(e.Name, e, ctx);
            if (type == typeof(ControlTemplate) || type == typeof(DataTemplate) || type == typeof(ItemsPanelTemplate))
            {
                return CreateTemplate(e, ctx, type);
            }
            if (existing == null && !e.HasElements && !e.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name.NamespaceName != XamlNs)
                && e.Value.Trim().Length > 0 && ContentPropertyOf(type) == null)
            {
                return ConvertValue(e.Value.Trim(), type, e, ctx);
            }
            object obj = existing ?? Activator.CreateInstance(type);
            FrameworkElement fe = obj as FrameworkElement;
            bool pushed = false;
            if (ctx.NameScope == null && fe != null)
            {
                ctx.NameScope = fe;
            }
            if (fe != null)
            {
                // Resources first, so the element's own attributes can name them.
                XElement res = e.Elements().FirstOrDefault(c => c.Name.LocalName == e.Name.LocalName + ".Resources" || c.Name.LocalName.EndsWith(".Resources") && existing != null);
                if (res != null)
                {
                    FillDictionary(fe.Resources, res.Elements(), ctx);
                }
                ctx.Resources.Add(fe.Resources);
                pushed = true;
            }
            Application app = obj as Application;
            if (app != null)
            {
                XElement res = e.Elements().FirstOrDefault(c => c.Name.LocalName.EndsWith(".Resources"));
                if (res != null) FillDictionary(app.Resources, res.Elements(), ctx);
            }
            System.Windows.Media.Animation.Storyboard sb = obj as System.Windows.Media.Animation.Storyboard;
            if (sb != null) sb.NameScope = ctx.NameScope;
            Style style = obj as Style;
            if (style != null)
            {
                XAttribute tt = e.Attribute("TargetType");
                if (tt != null) style.TargetType = ResolveTypeName(tt.Value, e, ctx);
            }

            foreach (XAttribute a in e.Attributes())
            {
                if (a.IsNamespaceDeclaration) continue;
                string ns = a.Name.NamespaceName;
                string local = a.Name.LocalName;
                if (ns == XamlNs)
                {
                    if (local == "Name") SetName(obj, a.Value, ctx);
                    continue;
                }
                if (ns.Length > 0 && ns != Presentation && !ns.StartsWith("clr-namespace:")) continue;
                if (style != null && local == "TargetType") continue;
                if (local == "Name" && ns.Length == 0)
                {
                    SetName(obj, a.Value, ctx);
                    continue;
                }
                if (local.Contains("."))
                {
                    SetAttached(obj, a.Name, a.Value, e, ctx);
                    continue;
                }
                SetMember(obj, local, a.Value, e, ctx);
            }

            foreach (XNode n in e.Nodes())
            {
                XElement c = n as XElement;
                if (c == null)
                {
                    XText t = n as XText;
                    if (t != null && t.Value.Trim().Length > 0) AddContent(obj, t.Value.Trim(), e, ctx);
                    continue;
                }
                if (c.Name.LocalName.Contains("."))
                {
                    // Resources property elements are only read before the attributes, and that
                    // read needs the owner name to match the element's own name unless the element
                    // is the loaded root, so one such as FrameworkElement.Resources inside a Grid
                    // is dropped here, where Silverlight would fill the Grid's Resources.
                    if (c.Name.LocalName.EndsWith(".Resources")) continue;
                    SetPropertyElement(obj, c, ctx);
                    continue;
                }
                if (obj is ResourceDictionary)
                {
                    AddResource((ResourceDictionary)obj, c, ctx);
                    continue;
                }
                object child = Create(c, ctx, null);
                AddContent(obj, child, e, ctx);
            }
            if (pushed) ctx.Resources.RemoveAt(ctx.Resources.Count - 1);
            return obj;
        }

        private static object CreateTemplate(XElement e, Context ctx, Type type)
        {
            FrameworkTemplate t = (FrameworkTemplate)Activator.CreateInstance(type);
            XAttribute tt = e.Attribute("TargetType");
            if (tt != null && t is ControlTemplate) ((ControlTemplate)t).TargetType = ResolveTypeName(tt.Value, e, ctx);
            XElement body = e.Elements().FirstOrDefault();
            List<ResourceDictionary> scope = new List<ResourceDictionary>(ctx.Resources);
            t.Factory = templatedParent =>
            {
                if (body == null) return null;
                Context inner = new Context { Root = ctx.Root, Assembly = ctx.Assembly, Resources = new List<ResourceDictionary>(scope), TemplatedParent = templatedParent };
                FrameworkElement fe = (FrameworkElement)Create(body, inner, null);
                fe.IsNameScope = true;
                if (templatedParent != null) MarkPresenters(fe, templatedParent);
                return fe;
            };
            return t;
        }

        private static void MarkPresenters(UIElement e, FrameworkElement owner)
        {
            ContentPresenter cp = e as ContentPresenter;
            if (cp != null) cp.TemplatedOwner = owner;
            ItemsPresenter ip = e as ItemsPresenter;
            if (ip != null && owner is ItemsControl)
            {
                ip.Owner = (ItemsControl)owner;
                ((ItemsControl)owner).m_presenter = ip;
            }
            foreach (UIElement c in e.Children_())
            {
                if (c != null) MarkPresenters(c, owner);
            }
        }

        private static void SetName(object obj, string name, Context ctx)
        {
            FrameworkElement fe = obj as FrameworkElement;
            if (fe != null) fe.Name = name;
            if (ctx.NameScope != null && ctx.NameScope != obj) ctx.NameScope.RegisterName(name, obj);
            else if (fe == null && ctx.NameScope != null) ctx.NameScope.RegisterName(name, obj);
            else if (fe != null) fe.RegisterName(name, obj);
        }

        private static void FillDictionary(ResourceDictionary d, IEnumerable<XElement> items, Context ctx)
        {
            ctx.Resources.Add(d);
            foreach (XElement c in items)
            {
                AddResource(d, c, ctx);
            }
            ctx.Resources.RemoveAt(ctx.Resources.Count - 1);
        }

        private static void AddResource(ResourceDictionary d, XElement c, Context ctx)
        {
            if (c.Name.LocalName == "ResourceDictionary.MergedDictionaries")
            {
                foreach (XElement m in c.Elements()) d.MergedDictionaries.Add((ResourceDictionary)Create(m, ctx, null));
                return;
            }
            object value = Create(c, ctx, null);
            XAttribute key = c.Attribute(XName.Get("Key", XamlNs)) ?? c.Attribute(XName.Get("Name", XamlNs));
            object k = key != null ? key.Value : null;
            if (k == null && value is Style) k = ((Style)value).TargetType;
            if (k == null && value is ControlTemplate) k = ((ControlTemplate)value).TargetType;
            if (k != null) d[k] = value;
        }

        private static void SetPropertyElement(object obj, XElement c, Context ctx)
        {
            string[] parts = c.Name.LocalName.Split('.');
            Type owner = ResolveType(XName.Get(parts[0], c.Name.NamespaceName), c, ctx);
            string prop = parts[1];
            List<object> children = new List<object>();
            foreach (XElement v in c.Elements()) children.Add(Create(v, ctx, null));
            string text = c.Elements().Any() ? null : c.Value.Trim();
            MethodInfo setter = owner.GetMethod("Set" + prop, BindingFlags.Public | BindingFlags.Static);
            if (setter != null && !owner.IsAssignableFrom(obj.GetType()) || setter != null && obj.GetType().GetProperty(prop) == null)
            {
                setter.Invoke(null, new[] { obj, children.Count > 0 ? children[0] : ConvertValue(text, setter.GetParameters()[1].ParameterType, c, ctx) });
                return;
            }
            PropertyInfo p = FindProperty(obj.GetType(), prop);
            if (p == null) throw new XamlParseException("No property " + prop + " on " + obj.GetType());
            object current = p.CanRead ? p.GetValue(obj) : null;
            if (current is IList && !(children.Count == 1 && p.PropertyType.IsInstanceOfType(children[0]) && p.CanWrite && !(current is UIElementCollection)))
            {
                foreach (object ch in children) ((IList)current).Add(ch);
                return;
            }
            if (current is ResourceDictionary)
            {
                foreach (XElement v in c.Elements()) AddResource((ResourceDictionary)current, v, ctx);
                return;
            }
            if (children.Count == 0)
            {
                SetMember(obj, prop, text, c, ctx);
                return;
            }
            SetProperty(obj, prop, children[0], ctx.Root);
            MarkLocal(obj, prop);
        }

        private static void AddContent(object obj, object child, XElement e, Context ctx)
        {
            if (obj is ResourceDictionary) return;
            if (obj is TextBlock && child is string)
            {
                ((TextBlock)obj).Text = (string)child;
                return;
            }
            string cp = ContentPropertyOf(obj.GetType());
            if (cp == null)
            {
                IList list = obj as IList;
                if (list != null)
                {
                    list.Add(child);
                    return;
                }
                throw new XamlParseException(obj.GetType() + " takes no content");
            }
            PropertyInfo p = FindProperty(obj.GetType(), cp);
            object current = p.CanRead ? p.GetValue(obj) : null;
            if (current is IList && !(p.PropertyType.IsInstanceOfType(child) && p.CanWrite))
            {
                ((IList)current).Add(child is string && current is List<System.Windows.Documents.Inline> ? new System.Windows.Documents.Run { Text = (string)child } : child);
                return;
            }
            SetProperty(obj, cp, child is string ? ConvertValue((string)child, p.PropertyType, e, ctx) : child, ctx.Root);
        }

        private static string ContentPropertyOf(Type t)
        {
            for (; t != null; t = t.BaseType)
            {
                ContentPropertyAttribute a = (ContentPropertyAttribute)Attribute.GetCustomAttribute(t, typeof(ContentPropertyAttribute), false);
                if (a != null) return a.Name;
            }
            return null;
        }

        private static PropertyInfo FindProperty(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null) return p;
            }
            return null;
        }

        private static void SetAttached(object obj, XName name, string value, XElement e, Context ctx)
        {
            string[] parts = name.LocalName.Split('.');
            string ns = name.NamespaceName.Length == 0 ? e.Name.NamespaceName : name.NamespaceName;
            Type owner = ResolveType(XName.Get(parts[0], ns), e, ctx);
            MethodInfo setter = owner.GetMethod("Set" + parts[1], BindingFlags.Public | BindingFlags.Static);
            if (setter == null)
            {
                if (owner.IsInstanceOfType(obj)) SetMember(obj, parts[1], value, e, ctx);
                return;
            }
            object v = ConvertMarkup(value, setter.GetParameters()[1].ParameterType, obj, parts[1], e, ctx);
            if (v is Binding) return;
            setter.Invoke(null, new[] { obj, v });
        }

        private static void SetMember(object obj, string name, string value, XElement e, Context ctx)
        {
            EventInfo ev = obj.GetType().GetEvent(name);
            if (ev != null)
            {
                WireEvent(obj, ev, value, ctx);
                return;
            }
            PropertyInfo p = FindProperty(obj.GetType(), name);
            if (p == null) throw new XamlParseException("No property " + name + " on " + obj.GetType().Name);
            object v = ConvertMarkup(value, p.PropertyType, obj, name, e, ctx);
            if (v is Binding) return;
            MarkLocal(obj, name);
            if (p.CanWrite) p.SetValue(obj, v);
        }

        private static void WireEvent(object obj, EventInfo ev, string method, Context ctx)
        {
            // Without a root, as from XamlReader.Load, event attributes are skipped silently;
            // Silverlight's XamlReader.Load rejects XAML that sets event handlers.
            if (ctx.Root == null) return;
            MethodInfo m = null;
            for (Type t = ctx.Root.GetType(); t != null && m == null; t = t.BaseType)
            {
                m = t.GetMethod(method, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            }
            if (m == null) throw new XamlParseException("No handler " + method + " on " + ctx.Root.GetType().Name);
            ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, ctx.Root, m));
        }

        /// <summary>Reads an attribute value: markup extensions, else a plain conversion to the property's type.</summary>
        private static object ConvertMarkup(string value, Type type, object target, string property, XElement e, Context ctx)
        {
            string v = value.Trim();
            if (v.StartsWith("{}")) return ConvertValue(v.Substring(2), type, e, ctx);
            if (v.StartsWith("{") && v.EndsWith("}"))
            {
                object m = Extension(v, e, ctx);
                Binding b = m as Binding;
                if (b != null)
                {
                    FrameworkElement fe = target as FrameworkElement;
                    if (fe != null) fe.AddBinding(property, b);
                    return b;
                }
                if (m is TemplateBindingMarker)
                {
                    // The templated parent's value is read once, when the template is built, and
                    // later changes are not followed, unlike a Silverlight TemplateBinding, which
                    // keeps the property in step with the templated parent.
                    object tv = ctx.TemplatedParent == null ? null : GetMember(ctx.TemplatedParent, ((TemplateBindingMarker)m).Property);
                    return tv == null ? (type.IsValueType ? Activator.CreateInstance(type) : null) : ConvertObject(tv, type, e, ctx);
                }
                return ConvertObject(m, type, e, ctx);
            }
            return ConvertValue(value, type, e, ctx);
        }

        private class TemplateBindingMarker
        {
            public string Property;
        }

        private static object Extension(string v, XElement e, Context ctx)
        {
            string inner = v.Substring(1, v.Length - 2).Trim();
            int sp = inner.IndexOf(' ');
            string kind = sp < 0 ? inner : inner.Substring(0, sp);
            string args = sp < 0 ? "" : inner.Substring(sp + 1).Trim();
            if (kind.Contains(":")) kind = kind.Substring(kind.IndexOf(':') + 1);
            switch (kind)
            {
                case "StaticResource":
                    return FindResource(args, ctx);
                case "Null":
                    return null;
                case "TemplateBinding":
                    return new TemplateBindingMarker { Property = args };
                case "Binding":
                    Binding b = new Binding();
                    foreach (string part in SplitArgs(args))
                    {
                        int eq = part.IndexOf('=');
                        if (eq < 0)
                        {
                            b.Path = new PropertyPath(part.Trim());
                            continue;
                        }
                        string k = part.Substring(0, eq).Trim();
                        string val = part.Substring(eq + 1).Trim();
                        object o = val.StartsWith("{") ? Extension(val, e, ctx) : val;
                        // Keys not listed are ignored, though a value in braces is still read as a
                        // markup extension first, so RelativeSource={RelativeSource Self} throws
                        // as an unknown extension; Silverlight supports RelativeSource in
                        // bindings.
                        switch (k)
                        {
                            case "Path": b.Path = new PropertyPath(val); break;
                            case "Converter": b.Converter = (IValueConverter)o; break;
                            case "ConverterParameter": b.ConverterParameter = o; break;
                            case "Source": b.Source = o; break;
                            case "Mode": b.Mode = (BindingMode)Enum.Parse(typeof(BindingMode), val); break;
                            case "ElementName": b.ElementName = val; break;
                            case "StringFormat": b.StringFormat = val.Trim('\''); break;
                            case "TargetNullValue": b.TargetNullValue = o; break;
                            case "FallbackValue": b.FallbackValue = o; break;
                        }
                    }
                    return b;
                default:
                    throw new XamlParseException("Unknown markup extension " + v);
            }
        }

        private static IEnumerable<string> SplitArgs(string s)
        {
            int depth = 0, start = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '{') depth++;
                else if (s[i] == '}') depth--;
                else if (s[i] == ',' && depth == 0)
                {
                    yield return s.Substring(start, i - start).Trim();
                    start = i + 1;
                }
            }
            if (s.Substring(start).Trim().Length > 0) yield return s.Substring(start).Trim();
        }

        private static object FindResource(string key, Context ctx)
        {
            for (int i = ctx.Resources.Count - 1; i >= 0; i--)
            {
                if (ctx.Resources[i].Contains(key)) return ctx.Resources[i][key];
            }
            if (Application.Current != null && Application.Current.Resources.Contains(key)) return Application.Current.Resources[key];
            object theme = ThemeResources.Get(key);
            if (theme == null) throw new XamlParseException("No resource " + key);
            return theme;
        }

        private static object GetMember(object obj, string name)
        {
            PropertyInfo p = FindProperty(obj.GetType(), name);
            return p == null ? null : p.GetValue(obj);
        }

        /// <summary>Sets a property by name, converting strings and compatible values (bindings, styles, converters use it).</summary>
        public static void SetProperty(object target, string name, object value, object root)
        {
            int dot = name.IndexOf('.');
            if (dot >= 0 && name.StartsWith("("))
            {
                name = name.Trim('(', ')');
                dot = name.IndexOf('.');
            }
            if (dot >= 0)
            {
                string owner = name.Substring(0, dot);
                string prop = name.Substring(dot + 1);
                foreach (Type t in s_presentationNamespaces.Select(ns => FindTypeByName(ns + "." + owner, null)).Where(t => t != null))
                {
                    MethodInfo setter = t.GetMethod("Set" + prop, BindingFlags.Public | BindingFlags.Static);
                    if (setter != null)
                    {
                        setter.Invoke(null, new[] { target, ConvertObject(value, setter.GetParameters()[1].ParameterType, null, null) });
                        return;
                    }
                }
                name = prop;
            }
            PropertyInfo p = FindProperty(target.GetType(), name);
            if (p == null || !p.CanWrite) return;
            p.SetValue(target, ConvertObject(value, p.PropertyType, null, null));
        }

        private static object ConvertObject(object value, Type type, XElement e, Context ctx)
        {
            if (value == null) return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value)) return value;
            if (value is string) return ConvertValue((string)value, type, e, ctx);
            if (value is Color && typeof(Brush).IsAssignableFrom(type)) return new SolidColorBrush((Color)value);
            if (type == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            Type u = Nullable.GetUnderlyingType(type) ?? type;
            if (u.IsEnum) return Enum.ToObject(u, value is Enum ? Convert.ToInt32(value) : value);
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(u)) return Convert.ChangeType(value, u, CultureInfo.InvariantCulture);
            if (u == typeof(object)) return value;
            return ConvertValue(Convert.ToString(value, CultureInfo.InvariantCulture), type, e, ctx);
        }

        private static double ParseDouble(string s)
        {
            s = s.Trim();
            if (s == "Auto" || s == "NaN") return double.NaN;
            if (s == "Infinity") return double.PositiveInfinity;
            return double.Parse(s, CultureInfo.InvariantCulture);
        }

        private static double[] Numbers(string s)
        {
            return s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(ParseDouble).ToArray();
        }

        /// <summary>The simple conversions of XAML attribute text.</summary>
        internal static object ConvertValue(string s, Type type, XElement e, object ctxObj)
        {
            Context ctx = ctxObj as Context;
            Type u = Nullable.GetUnderlyingType(type) ?? type;
            if (s == null) return null;
            if (u == typeof(string) || u == typeof(object)) return s;
            if (u == typeof(bool)) return bool.Parse(s);
            if (u == typeof(int)) return int.Parse(s, CultureInfo.InvariantCulture);
            if (u == typeof(long)) return long.Parse(s, CultureInfo.InvariantCulture);
            if (u == typeof(byte)) return byte.Parse(s, CultureInfo.InvariantCulture);
            if (u == typeof(double)) return ParseDouble(s);
            if (u == typeof(float)) return (float)ParseDouble(s);
            if (u.IsEnum) return Enum.Parse(u, s.Trim(), true);
            if (u == typeof(Thickness))
            {
                double[] n = Numbers(s);
                return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1], n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
            }
            // Only the first number is used, so "4,0,4,0" gives 4 on every corner; Silverlight
            // reads one value for all corners or four values, one per corner.
            if (u == typeof(CornerRadius)) return new CornerRadius(Numbers(s)[0]);
            if (u == typeof(Point)) { double[] n = Numbers(s); return new Point(n[0], n[1]); }
            if (u == typeof(Size)) { double[] n = Numbers(s); return new Size(n[0], n[1]); }
            if (u == typeof(Rect)) { double[] n = Numbers(s); return new Rect(n[0], n[1], n[2], n[3]); }
            if (u == typeof(Color)) return Color.Parse(s);
            if (typeof(Brush).IsAssignableFrom(u)) return new SolidColorBrush(Color.Parse(s));
            if (u == typeof(Uri)) return new Uri(s, s.Contains("://") ? UriKind.Absolute : UriKind.Relative);
            if (typeof(ImageSource).IsAssignableFrom(u)) return new BitmapImage(new Uri(s, s.Contains("://") ? UriKind.Absolute : UriKind.Relative));
            if (u == typeof(FontFamily)) return new FontFamily(s);
            if (u == typeof(FontWeight)) return typeof(FontWeights).GetProperty(s).GetValue(null);
            if (u == typeof(FontStyle)) return typeof(FontStyles).GetProperty(s).GetValue(null);
            if (u == typeof(GridLength))
            {
                if (s == "Auto") return GridLength.Auto;
                if (s.EndsWith("*")) return new GridLength(s == "*" ? 1 : ParseDouble(s.TrimEnd('*')), GridUnitType.Star);
                return new GridLength(ParseDouble(s));
            }
            if (u == typeof(TimeSpan)) return TimeSpan.Parse(s, CultureInfo.InvariantCulture);
            // Only TimeSpan text is read, so "Automatic" and "Forever", which Silverlight accepts
            // for a Duration, throw here.
            if (u == typeof(Duration)) return new Duration(TimeSpan.Parse(s, CultureInfo.InvariantCulture));
            if (u == typeof(Type)) return ResolveTypeName(s, e, ctx);
            if (u == typeof(PropertyPath)) return new PropertyPath(s);
            if (u == typeof(System.Windows.Input.InputScope))
            {
                System.Windows.Input.InputScope scope = new System.Windows.Input.InputScope();
                scope.Names.Add(new System.Windows.Input.InputScopeName((System.Windows.Input.InputScopeNameValue)Enum.Parse(typeof(System.Windows.Input.InputScopeNameValue), s)));
                return scope;
            }
            if (u == typeof(CacheMode)) return new BitmapCache();
            if (u == typeof(TextDecorationCollection)) return TextDecorations.Underline;
            if (u == typeof(System.Windows.Media.Animation.KeyTime)) return System.Windows.Media.Animation.KeyTime.FromTimeSpan(TimeSpan.Parse(s, CultureInfo.InvariantCulture));
            // The text is ignored and a default RepeatBehavior comes back, whereas Silverlight
            // parses "Forever", an iteration count such as "3x", or a duration.
            if (u == typeof(System.Windows.Media.Animation.RepeatBehavior)) return new System.Windows.Media.Animation.RepeatBehavior();
            MethodInfo parse = u.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null);
            if (parse != null) return parse.Invoke(null, new object[] { s });
            throw new XamlParseException("Cannot convert '" + s + "' to " + type.Name);
        }

        private static Type ResolveTypeName(string name, XElement e, Context ctx)
        {
            if (name.StartsWith("{")) name = name.Trim('{', '}').Replace("x:Type", "").Trim();
            string prefix = "";
            int colon = name.IndexOf(':');
            if (colon >= 0)
            {
                prefix = name.Substring(0, colon);
                name = name.Substring(colon + 1);
            }
            XNamespace ns = e == null ? XNamespace.Get(Presentation) : (prefix.Length == 0 ? e.GetDefaultNamespace() : e.GetNamespaceOfPrefix(prefix));
            return ResolveType(XName.Get(name, ns == null ? Presentation : ns.NamespaceName), e, ctx);
        }

        private static Type ResolveType(XName name, XElement e, Context ctx)
        {
            string key = name.NamespaceName + "|" + name.LocalName;
            lock (s_types)
            {
                Type cached;
                if (s_types.TryGetValue(key, out cached)) return cached;
            }
            Type found = null;
            string ns = name.NamespaceName;
            if (ns.StartsWith("clr-namespace:"))
            {
                string rest = ns.Substring("clr-namespace:".Length);
                string clrNs = rest.Split(';')[0];
                string asm = rest.Contains(";assembly=") ? rest.Substring(rest.IndexOf(";assembly=") + 10) : null;
                found = FindTypeByName(clrNs + "." + name.LocalName, asm ?? (ctx != null && ctx.Assembly != null ? ctx.Assembly.GetName().Name : null));
            }
            else
            {
                foreach (string candidate in s_presentationNamespaces)
                {
                    found = FindTypeByName(candidate + "." + name.LocalName, null);
                    if (found != null) break;
                }
            }
            if (found == null) throw new XamlParseException("Unknown type " + name);
            lock (s_types)
            {
                s_types[key] = found;
            }
            return found;
        }

        private static Type FindTypeByName(string fullName, string assembly)
        {
            if (assembly != null)
            {
                Assembly a = Application.FindAssembly(assembly);
                Type t = a == null ? null : a.GetType(fullName);
                if (t != null) return t;
            }
            Type own = typeof(XamlLoader).Assembly.GetType(fullName);
            if (own != null) return own;
            foreach (Assembly a in Application.LoadedAssemblies())
            {
                if (a.IsDynamic) continue;
                Type t = a.GetType(fullName);
                if (t != null) return t;
            }
            return null;
        }
    }
}
