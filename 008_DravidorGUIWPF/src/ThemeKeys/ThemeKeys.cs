/*
 * Resource keys for the brushes of each kind of themed element, grouped into static classes named
 * after the element. The settable properties start as system color brush keys and can be
 * reassigned to point a theme at other resources. The get-only properties forward to another
 * class's key and re-read it on every access. So changing a source key, such as
 * Control.TextBrushKey, also changes what Button, ComboBox, ListBox and TabControl return for
 * their text keys.
 */
using System.Windows;
namespace Dravidor.GUI.WPF.ThemeKeys
{
#pragma warning disable CA1707 // Identifiers should not contain underscores

    /// <summary>
    /// Inside this namespace these class names shadow WPF's Control, Button, Grid, Popup and
    /// similar types, so a bare Control in this file means the key class below, not the WPF
    /// control.
    /// </summary>
    public static class BoldPanel
    {
        public static object TextBrushKey => Control.TextBrushKey;
        public static object BorderBrushKey { get; set; } = SystemColors.WindowBrushKey;
        public static object FillBrushKey { get; set; } = SystemColors.ControlBrushKey;
    }

    public static class Button
    {
        public static object TextBrushKey => Control.TextBrushKey;
        /// <summary>
        /// Hover text uses the normal control text key, so button text keeps its color on hover
        /// unless Control.TextBrushKey itself changes.
        /// </summary>
        public static object HoverTextBrushKey => Control.TextBrushKey;
        public static object FillBrushKey { get; set; } = SystemColors.ControlBrushKey;
        public static object BorderBrushKey { get; set; } = SystemColors.ActiveBorderBrushKey;
        public static object DefaultButtonBorderBrushKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object HoverFillBrushKey { get; set; } = SystemColors.ControlDarkBrushKey;
        public static object PushFillBrushKey { get; set; } = SystemColors.ControlBrushKey;
        public static object PushTextBrushKey { get; set; } = SystemColors.ControlTextBrushKey;
    }

    public static class CodeAnnotation
    {
        public static object TextBrushKey { get; set; } = SystemColors.ControlTextBrushKey;
    }

    public static class ComboBox
    {
        public static object BorderBrushKey => Control.BorderBrushKey;
        public static object FillBrushKey => Control.FillBrushKey;
        public static object TextBrushKey => Control.TextBrushKey;
        public static object HoverBorderBrushKey => ActiveControl.HoverBorderBrushKey;
        public static object HoverTextBrushKey => TextBrushKey;
        /// <summary>
        /// Resolves through HoverBorderBrushKey to ActiveControl.HoverBorderBrushKey, so one
        /// assignment there recolors both hovered and pressed combo box borders.
        /// </summary>
        public static object PushBorderBrushKey => HoverBorderBrushKey;
    }

    public static class ComboBoxPopup
    {
        /// <summary>
        /// The border shares Popup's key, so a popup restyle carries over here; the fill is set
        /// separately.
        /// </summary>
        public static object BorderBrushKey => Popup.BorderBrushKey;
        public static object FillBrushKey { get; set; } = SystemColors.ControlBrushKey;
    }

    public static class ListBox
    {
        public static object BorderBrushKey => Control.BorderBrushKey;
        public static object FillBrushKey => Control.FillBrushKey;
        public static object TextBrushKey => Control.TextBrushKey;
        public static object HoverBorderBrushKey => ActiveControl.HoverBorderBrushKey;
    }

    public static class ListBoxItem
    {
        /// <summary>
        /// Reads HoverFillBrushKey on each access, so the hover border always uses the same key as
        /// the hover fill.
        /// </summary>
        public static object HoverBorderBrushKey => HoverFillBrushKey;
        public static object HoverTextBrushKey => Control.TextBrushKey;
        public static object HoverFillBrushKey { get; set; } = SystemColors.HighlightBrushKey;

        public static object SelectedBorderBrushKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object SelectedFillBrushKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object SelectedTextBrushKey { get; set; } = SystemColors.HighlightTextBrushKey;
    }

    /// <summary>
    /// Has its own settable keys, independent of ListBoxItem, although both start at the same
    /// system keys.
    /// </summary>
    public static class BoldListBoxItem
    {
        public static object SelectedFillBrushKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object SelectedTextBrushKey { get; set; } = SystemColors.HighlightTextBrushKey;
    }

    public static class Control
    {
        public static object ActiveBorderBrushKey { get; set; } = SystemColors.ControlDarkBrushKey;
        public static object BorderBrushKey { get; set; } = SystemColors.ActiveBorderBrushKey;
        /// <summary>
        /// The window brush is the default fill that ComboBox, ListBox and TabControl forward to.
        /// </summary>
        public static object FillBrushKey { get; set; } = SystemColors.WindowBrushKey;
        public static object TextBrushKey { get; set; } = SystemColors.ControlTextBrushKey;
    }

    public static class ActiveControl
    {
        public static object HoverBorderBrushKey { get; set; } = SystemColors.ControlDarkBrushKey;
    }

    public static class Grid
    {
        public static object HeaderFillBrushKey { get; set; } = SystemColors.ControlDarkBrushKey;
        public static object HeaderTextBrushKey { get; set; } = SystemColors.ControlTextBrushKey;
        public static object HeaderLineBrushKey { get; set; } = SystemColors.ControlDarkBrushKey;
        public static object LineBrushKey { get; set; } = SystemColors.ControlDarkBrushKey;
    }

    public static class Highlight
    {
        public static object FillBrushKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object TextBrushKey { get; set; } = SystemColors.HighlightTextBrushKey;
    }

    public static class HoverButton
    {
        public static object HoverBorderBrushKey { get; set; } = SystemColors.ControlBrushKey;
        public static object HoverFillBrushKey { get; set; } = SystemColors.ControlTextBrushKey;

        public static object PushBorderBrushKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object PushFillBrushKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object PushTextBrushKey { get; set; } = SystemColors.HighlightTextBrushKey;

        public static object CheckedBorderBrushKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object CheckedFillBrushKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object CheckedTextBrushKey { get; set; } = SystemColors.HighlightTextBrushKey;
    }

    public static class Hyperlink
    {
        public static object HoverBrushKey { get; set; } = SystemColors.HighlightBrushKey;
        /// <summary>
        /// All three link states start on the highlight key and only differ once reassigned.
        /// </summary>
        public static object NormalBrushKey { get; set; } = SystemColors.HighlightBrushKey;
        public static object PushBrushKey { get; set; } = SystemColors.HighlightBrushKey;
    }

    public static class Popup
    {
        public static object BorderBrushKey { get; set; } = SystemColors.ControlTextBrushKey;
        public static object FillBrushKey { get; set; } = SystemColors.ControlBrushKey;
        public static object TextBrushKey { get; set; } = SystemColors.ControlTextBrushKey;
    }

    public static class ScrollBar
    {
        public static object FillBrushKey { get; set; } = SystemColors.ControlBrushKey;
        public static object BorderBrushKey { get; set; } = SystemColors.InactiveBorderBrushKey;

        public static object ThumbBrushKey { get; set; } = SystemColors.ScrollBarBrushKey;
        public static object HoverThumbBrushKey { get; set; } = SystemColors.ScrollBarBrushKey;
        public static object PressedThumbBrushKey { get; set; } = SystemColors.ScrollBarBrushKey;

        /// <summary>
        /// Hover and pressed fills and borders have no keys of their own and always equal the
        /// normal fill and border keys, while the thumb has three separately settable keys.
        /// </summary>
        public static object HoverFillBrushKey => FillBrushKey;
        public static object HoverBorderBrushKey => BorderBrushKey;
        public static object PressedFillBrushKey => FillBrushKey;
        public static object PressedBorderBrushKey => BorderBrushKey;

        /// <summary>
        /// Each glyph state shares the thumb key for the same state, so restyling a thumb state
        /// also recolors its glyphs.
        /// </summary>
        public static object GlyphBrushKey => ThumbBrushKey;
        public static object HoverGlyphBrushKey => HoverThumbBrushKey;
        public static object PressedGlyphBrushKey => PressedThumbBrushKey;
    }

    public static class TextBox
    {
        public static object ReadOnlyFillBrushKey { get; set; } = SystemColors.ControlBrushKey;
    }

    public static class TabControl
    {
        public static object BorderBrushKey => Control.BorderBrushKey;
        public static object TextBrushKey => Control.TextBrushKey;
        public static object FillBrushKey => Control.FillBrushKey;
        /// <summary>
        /// Tab states borrow ListBoxItem keys, so selected and hovered tabs match selected and
        /// hovered list items, while every tab border stays on Control.BorderBrushKey.
        /// </summary>
        public static object SelectedTabFillBrushKey => ListBoxItem.SelectedFillBrushKey;
        public static object SelectedTabBorderBrushKey => BorderBrushKey;
        public static object SelectedTabTextBrushKey => ListBoxItem.SelectedTextBrushKey;
        public static object HoveredTabFillBrushKey => ListBoxItem.HoverFillBrushKey;
        public static object HoveredTabBorderBrushKey => BorderBrushKey;
        public static object HoveredTabTextBrushKey => ListBoxItem.HoverTextBrushKey;
    }

    public static class ToolBar
    {
        public static object FillBrushKey { get; set; } = SystemColors.ControlBrushKey;
        public static object TextBrushKey { get; set; } = SystemColors.ControlTextBrushKey;
        public static object SeparatorBrushKey { get; set; } = SystemColors.GrayTextBrushKey;
    }

    public static class Tooltip
    {
        /// <summary>
        /// Border and fill start on the same key and are reassigned independently.
        /// </summary>
        public static object BorderBrushKey { get; set; } = SystemColors.ControlLightBrushKey;
        public static object FillBrushKey { get; set; } = SystemColors.ControlLightBrushKey;
        public static object TextBrushKey { get; set; } = SystemColors.ControlTextBrushKey;
    }

    public static class Wizard
    {
        public static object PageFillBrushKey { get; set; } = SystemColors.ControlBrushKey;
    }

    public static class Other
    {
        /// <summary>
        /// Group headers take the scroll bar fill key, which is read on each access.
        /// </summary>
        public static object GroupHeaderFillBrushKey => ScrollBar.FillBrushKey;
    }
}

#pragma warning restore
