/*
 * Theme values for the editor, registered with the Service attribute: brushes, intervals, widths
 * and padding, most of them public fields with defaults. Several members are read-only aliases of
 * others, so changing LineNumberText also recolors the outline bar, region banners and vertical
 * splitter, and changing LineNumberBarPadding also changes OutlineBarPadding.
 */
using System.Collections.Immutable;
using Dravidor.ObjectSystem;
using Dravidor.GUI.Portable.Converters;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Dravidor.ObjectSystem.Keyboard;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Tools;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    [Service("Editor")]
    public class AdvancedEditorTheme
    {
        #region Colors

        public Brush Background = Brushes.White;
        public Brush Foreground = Brushes.Black;
        public Brush LineNumberText = Brushes.DarkGray;
        public Brush TextHighlight = Brushes.LightSkyBlue;
        public Brush EditedLineFill = Brushes.DarkMagenta;
        public Brush EditedLineBorder = Brushes.Yellow;

        /// <summary>
        /// Computed on each read, so it always follows the current LineNumberBarPadding and cannot
        /// be set separately.
        /// </summary>
        public int OutlineBarPadding => LineNumberBarPadding;
        public Brush OutlineBarForeground => LineNumberText;


        #endregion

        #region Layout

        public int CaretBlinkInterval = 500;
        public int AutoScrollInterval = 100;
        public int EndOfLineSelectionWidth = 5;
        public int LineStatusBarWidth = 6;

        public int StaleLineOpacity = 50;

        #endregion

        public int LineNumberBarPadding = 5;

        #region Regions
        /// <summary>
        /// Alias of LineNumberText. To give banners their own color, this would need to become a
        /// field.
        /// </summary>
        public Brush CollapsibleRegionBannerText => LineNumberText;

        public Brush VerticalSplitterColor => LineNumberText;
        public int VerticalSplitterThickness = 1;
        public int VerticalSplitterPadding = 5;
        #endregion
    }
}
