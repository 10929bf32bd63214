/*
 * Forwards each key unchanged to WPF's SystemColors, so the default keys in CommonThemeKeys come
 * from one place and start on the operating system's colours. Each property reads SystemColors on
 * every access.
 */
using System.Windows;

namespace Dravidor.GUI.Portable.Theming.Auxiliary
{
    /// <summary>
    /// Without an access modifier this class is internal to its assembly.
    /// </summary>
    static class PortableSystemColors
    {
        public static object WindowBrushKey => SystemColors.WindowBrushKey;
        public static object ControlBrushKey => SystemColors.ControlBrushKey;
        public static object ActiveBorderBrushKey => SystemColors.ActiveBorderBrushKey;
        public static object ControlTextBrushKey => SystemColors.ControlTextBrushKey;
        public static object HighlightBrushKey => SystemColors.HighlightBrushKey;
        public static object HighlightTextBrushKey => SystemColors.HighlightTextBrushKey;
        public static object ControlDarkBrushKey => SystemColors.ControlDarkBrushKey;
        public static object MenuBarBrushKey => SystemColors.MenuBarBrushKey;
        public static object MenuTextBrushKey => SystemColors.MenuTextBrushKey;
        public static object MenuHighlightBrushKey => SystemColors.MenuHighlightBrushKey;
        public static object InactiveBorderBrushKey => SystemColors.InactiveBorderBrushKey;
        public static object ScrollBarBrushKey => SystemColors.ScrollBarBrushKey;
        public static object ControlLightBrushKey => SystemColors.ControlLightBrushKey;
        public static object GrayTextBrushKey => SystemColors.GrayTextBrushKey;
    }
}
