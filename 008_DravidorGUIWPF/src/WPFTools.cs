/*
 * Static WPF helpers. They walk up the visual or logical tree, search the visual tree downward,
 * and convert System.Drawing colors, fonts and images into WPF equivalents. The color converters
 * treat default(System.Drawing.Color) as unset and substitute a fallback.
 */
using System.Collections.Generic;
using System.IO;
using Dravidor.GUI.Portable.Theming;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace Dravidor.GUI.WPF
{
    public static class WPFTools
    {
        /// <summary>
        /// Starts at obj itself, so obj is returned when it already is a _Ty. Returns null once the
        /// walk passes the root.
        /// </summary>
        public static _Ty FindVisualParent<_Ty>(DependencyObject obj) where _Ty : class
        {
            while (obj != null)
            {
                var p = obj as _Ty;
                if (p != null)
                    return p;
                obj = VisualTreeHelper.GetParent(obj);
            }
            return null;
        }

        public static _Ty FindLogicalParent<_Ty>(DependencyObject obj) where _Ty : class
        {
            while (obj != null)
            {
                var p = obj as _Ty;
                if (p != null)
                    return p;
                obj = LogicalTreeHelper.GetParent(obj);
            }
            return null;
        }

        /// <summary>
        /// Lazily yields obj and then each visual ancestor up to the root; stopping the enumeration
        /// early stops the walk.
        /// </summary>
        public static IEnumerable<DependencyObject> WalkVisualStack(DependencyObject obj)
        {
            while (obj != null)
            {
                yield return obj;
                obj = VisualTreeHelper.GetParent(obj);
            }
        }

        public static IEnumerable<DependencyObject> WalkLogicalStack(DependencyObject obj)
        {
            while (obj != null)
            {
                yield return obj;
                obj = LogicalTreeHelper.GetParent(obj);
            }
        }
        public static Color ToWPFColor(this System.Drawing.Color color, byte? opacity = null)
        {
            // A given opacity replaces the source alpha; without one, the alpha is copied.
            return Color.FromArgb(opacity != null ? opacity.Value : color.A, color.R, color.G, color.B);
        }

        public static SolidColorBrush ToWPFBrush(this System.Drawing.Color color)
        {
            return new SolidColorBrush(color.ToWPFColor());
        }

        public static SolidColorBrush ToWPFBrush(this System.Drawing.Color color, SolidColorBrush fallback)
        {
            // Only default(System.Drawing.Color) triggers the fallback. A color built from ARGB
            // values does not, even a fully transparent one, because System.Drawing.Color equality
            // also compares how the color was created.
            if (color == default(System.Drawing.Color))
                return fallback;
            return ToWPFBrush(color);
        }

        public static SolidColorBrush ToWPFBrush(this System.Drawing.Color color, System.Drawing.Color fallback)
        {
            // Unlike the brush-fallback overload, this one converts the fallback color into a new
            // brush.
            if (color == default(System.Drawing.Color))
                color = fallback;
            return ToWPFBrush(color);
        }

        public static Typeface ToWPFFont(this System.Drawing.Font font, out double size)
        {
            // Converts points to WPF units at 96 per inch, so a 9 pt font gives 9 * 96 / 72 = 12.
            // Only Bold and Italic carry over; other styles such as underline are dropped.
            size = font.Size * 96.0f / 72.0f;
            return new Typeface(new FontFamily(font.FontFamily.Name), ((font.Style & System.Drawing.FontStyle.Italic) == System.Drawing.FontStyle.Italic) ? FontStyles.Italic : FontStyles.Normal, ((font.Style & System.Drawing.FontStyle.Bold) == System.Drawing.FontStyle.Bold) ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        }

        public static PortableFontSpecifier ToPortableFont(this System.Drawing.Font font)
        {
            // Same point conversion, truncated to int: 8.25 pt gives 11, and 10 pt gives 13.33,
            // which truncates to 13.
            return new PortableFontSpecifier() { FontFamily = font.FontFamily.Name, Size = (int)(font.Size * 96.0f / 72.0f) };
        }

        /// <summary>
        /// Skips the square root; compare the result with a squared distance.
        /// </summary>
        public static double DistanceSquare(Point left, Point right)
        {
            return (left.X - right.X) * (left.X - right.X) + (left.Y - right.Y) * (left.Y - right.Y);
        }

        public static BitmapImage ToWPFImage(this System.Drawing.Image img)
        {
            if (img == null)
                return null;
            var stream = new MemoryStream();
            img.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            // Rewinds so BitmapImage reads the PNG from its first byte rather than from the end
            // where Save left the position.
            stream.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            return bitmap;
        }

        public static byte[] ToByteArray(this System.Drawing.Image img)
        {
            if (img == null)
                return null;
            var stream = new MemoryStream();
            img.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            // ToArray copies the whole written buffer whatever the current position.
            return stream.ToArray();
        }


        /// <summary>
        /// Depth-first: each child's whole subtree is searched before the next sibling, so the
        /// first match in that order is returned, not necessarily the shallowest one. The starting
        /// object itself is never returned.
        /// </summary>
        public static T FindChild<T>(DependencyObject dependencyObject) where T : DependencyObject
        {
            if (dependencyObject == null) return null;

            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(dependencyObject); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(dependencyObject, i);
                var result = (child as T) ?? FindChild<T>(child);
                if (result != null)
                    return (T)result;
            }

            return null;
        }

        public static SolidColorBrush MakeBrush(System.Drawing.Color color, SolidColorBrush defaultBrush)
        {
            // A default color returns the given brush instance itself; any other color yields a
            // new brush that keeps the source alpha.
            if (color == default(System.Drawing.Color))
                return defaultBrush;
            return new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));

        }
    }
}
