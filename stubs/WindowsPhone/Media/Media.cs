// Stand-in for Silverlight's System.Windows.Media: colours, brushes, transforms, fonts. Values only, no drawing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows.Markup;

namespace System.Windows.Media
{
    /// <summary>
    /// Value holders for colours, brushes, fonts, transforms and projections, which keep what is
    /// set and draw nothing. Color reads hex text by padding it to eight digits ("#F80" becomes
    /// FFFF8800, "#112233" becomes FF112233) and reads names by looking up a same-named property on
    /// Colors, ignoring case. VisualTreeHelper walks the tree through UIElement's ParentElement and
    /// Children_(), copying the children into a new list on every count or index call.
    /// </summary>
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        /// <summary>Reads "#AARRGGBB", "#RRGGBB" or a colour name, as XAML writes them.</summary>
        public static Color Parse(string s)
        {
            s = s.Trim();
            if (s.StartsWith("#"))
            {
                string h = s.Substring(1);
                if (h.Length == 6) h = "FF" + h;
                if (h.Length == 3) h = "FF" + h[0] + h[0] + h[1] + h[1] + h[2] + h[2];
                uint v = uint.Parse(h, NumberStyles.HexNumber);
                return FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            }
            PropertyInfo p = typeof(Colors).GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (p == null) throw new FormatException("Unknown colour " + s);
            return (Color)p.GetValue(null);
        }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
        public static Color Transparent { get { return Color.FromArgb(0, 255, 255, 255); } }
        public static Color Red { get { return Color.FromArgb(255, 255, 0, 0); } }
        public static Color Green { get { return Color.FromArgb(255, 0, 128, 0); } }
        public static Color Blue { get { return Color.FromArgb(255, 0, 0, 255); } }
        public static Color Gray { get { return Color.FromArgb(255, 128, 128, 128); } }
        public static Color LightGray { get { return Color.FromArgb(255, 211, 211, 211); } }
        public static Color DarkGray { get { return Color.FromArgb(255, 169, 169, 169); } }
        public static Color Orange { get { return Color.FromArgb(255, 255, 165, 0); } }
        public static Color Yellow { get { return Color.FromArgb(255, 255, 255, 0); } }
        public static Color Purple { get { return Color.FromArgb(255, 128, 0, 128); } }
        public static Color Brown { get { return Color.FromArgb(255, 165, 42, 42); } }
        public static Color Cyan { get { return Color.FromArgb(255, 0, 255, 255); } }
        public static Color Magenta { get { return Color.FromArgb(255, 255, 0, 255); } }
    }

    public class Brush : DependencyObject
    {
        public double Opacity { get; set; } = 1.0;
        public Transform Transform { get; set; }
        public Transform RelativeTransform { get; set; }
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }

        public override string ToString()
        {
            return Color.ToString();
        }
    }

    public enum Stretch { None, Fill, Uniform, UniformToFill }
    public enum AlignmentX { Left, Center, Right }
    public enum AlignmentY { Top, Center, Bottom }

    public class TileBrush : Brush
    {
        public Stretch Stretch { get; set; } = Stretch.Fill;
        public AlignmentX AlignmentX { get; set; }
        public AlignmentY AlignmentY { get; set; }
    }

    public class ImageBrush : TileBrush
    {
        public ImageSource ImageSource { get; set; }
    }

    public class GradientStop : DependencyObject
    {
        public Color Color { get; set; }
        public double Offset { get; set; }
    }

    [ContentProperty("GradientStops")]
    public class LinearGradientBrush : Brush
    {
        public List<GradientStop> GradientStops { get; } = new List<GradientStop>();
        public Point StartPoint { get; set; }
        public Point EndPoint { get; set; }
    }

    public class ImageSource : DependencyObject
    {
    }

    public class FontFamily
    {
        public FontFamily(string source) { Source = source; }
        public string Source { get; private set; }
    }

    public struct FontWeight
    {
        internal int Weight;
        public override string ToString() { return Weight.ToString(); }
    }

    public static class FontWeights
    {
        public static FontWeight Normal { get { return new FontWeight { Weight = 400 }; } }
        public static FontWeight Bold { get { return new FontWeight { Weight = 700 }; } }
        public static FontWeight SemiBold { get { return new FontWeight { Weight = 600 }; } }
        public static FontWeight Light { get { return new FontWeight { Weight = 300 }; } }
        public static FontWeight Black { get { return new FontWeight { Weight = 900 }; } }
    }

    public struct FontStyle
    {
        internal bool Italic;
    }

    public static class FontStyles
    {
        public static FontStyle Normal { get { return new FontStyle(); } }
        public static FontStyle Italic { get { return new FontStyle { Italic = true }; } }
    }

    public struct FontStretch
    {
    }

    public class GeneralTransform : DependencyObject
    {
        /// <summary>
        /// Returns the point unchanged for every transform, unlike Silverlight, which maps it
        /// through the transform.
        /// </summary>
        public Point Transform(Point p)
        {
            return p;
        }
    }

    public class Transform : GeneralTransform
    {
    }

    public class TranslateTransform : Transform
    {
        public static readonly DependencyProperty XProperty = DependencyProperty.Register("X", typeof(double), typeof(TranslateTransform), null);
        public static readonly DependencyProperty YProperty = DependencyProperty.Register("Y", typeof(double), typeof(TranslateTransform), null);

        /// <summary>
        /// X and Y are plain properties, not read or written through XProperty and YProperty as in
        /// Silverlight.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
    }

    public class ScaleTransform : Transform
    {
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    public class RotateTransform : Transform
    {
        public double Angle { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    public class CompositeTransform : Transform
    {
        public double TranslateX { get; set; }
        public double TranslateY { get; set; }
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
        public double Rotation { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }

    /// <summary>
    /// Has no Matrix property, unlike Silverlight's MatrixTransform.
    /// </summary>
    public class MatrixTransform : Transform
    {
    }

    [ContentProperty("Children")]
    public class TransformGroup : Transform
    {
        public List<Transform> Children { get; } = new List<Transform>();
    }

    public class Projection : DependencyObject
    {
    }

    public class PlaneProjection : Projection
    {
        public double RotationX { get; set; }
        public double RotationY { get; set; }
        public double RotationZ { get; set; }
        public double CenterOfRotationX { get; set; }
        public double CenterOfRotationY { get; set; }
        public double GlobalOffsetX { get; set; }
        public double GlobalOffsetY { get; set; }
        public double GlobalOffsetZ { get; set; }
        public double LocalOffsetX { get; set; }
        public double LocalOffsetY { get; set; }
    }

    public class Geometry : DependencyObject
    {
    }

    public class RectangleGeometry : Geometry
    {
        public Rect Rect { get; set; }
    }

    public class CacheMode : DependencyObject
    {
    }

    public class BitmapCache : CacheMode
    {
    }

    /// <summary>Tree walking over the stand-in's element tree.</summary>
    public static class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference)
        {
            UIElement e = reference as UIElement;
            return e == null ? null : e.ParentElement;
        }

        public static int GetChildrenCount(DependencyObject reference)
        {
            UIElement e = reference as UIElement;
            return e == null ? 0 : new List<UIElement>(e.Children_()).Count;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return new List<UIElement>(((UIElement)reference).Children_())[childIndex];
        }

        /// <summary>
        /// Always gives an empty list, unlike Silverlight, which returns the elements under the
        /// point.
        /// </summary>
        public static IEnumerable<UIElement> FindElementsInHostCoordinates(Point p, UIElement subtree)
        {
            return new List<UIElement>();
        }
    }
}

namespace System.Windows
{
    public class TextDecorationCollection
    {
    }

    public static class TextDecorations
    {
        public static readonly TextDecorationCollection Underline = new TextDecorationCollection();
    }
}
