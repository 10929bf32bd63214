/*
 * Maps colors to brushes through two dictionaries, one for WPF colors and one for System.Drawing
 * colors, passing GetOrInsert a factory that builds the matching brush.
 */
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Windows.Media;

namespace CppProjectEngine.GUI.WPF.Tools
{
    public class ColorToBrushCache
    {
        Dictionary<Color, Brush> _Brushes = new Dictionary<Color, Brush>();
        Dictionary<System.Drawing.Color, Brush> _Brushes2 = new Dictionary<System.Drawing.Color, Brush>();

        public Brush ProvideBrush(Color color)
        {
            // The factory uses the captured color rather than its argument c, but both hold the
            // same value because color is the key.
            return _Brushes.GetOrInsert(color, c=>new SolidColorBrush(color));
        }
        public Brush ProvideBrush(System.Drawing.Color color)
        {
            return _Brushes2.GetOrInsert(color, c => Dravidor.GUI.WPF.WPFTools.ToWPFBrush(c));
        }
    }
}
