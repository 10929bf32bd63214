using System.Windows;
using Dravidor.GUI.Portable.Theming.Auxiliary;


namespace Dravidor.GUI.Portable.CommonThemeKeys
{
    /// <summary>
    /// These classes hold resource keys, not brushes. Settable keys can be reassigned by a theme.
    /// Members using =&gt; read their target on each access, so they follow later reassignment of
    /// that target.
    /// </summary>
    public static class BoldPanel
    {
        public static object BorderBrushKey { get; set; } = PortableSystemColors.WindowBrushKey;
        public static object FillBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
        public static object TextBrushKey => Control.TextBrushKey;
    }

    public static class Button
    {
        public static object FillBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
        public static object BorderBrushKey { get; set; } = PortableSystemColors.ActiveBorderBrushKey;
        public static object TextBrushKey => Control.TextBrushKey;
        public static object HoverTextBrushKey => Control.TextBrushKey;
        public static object DefaultButtonBorderBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object HoverFillBrushKey { get; set; } = PortableSystemColors.ControlDarkBrushKey;
        public static object PushFillBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
        public static object PushTextBrushKey { get; set; } = PortableSystemColors.ControlTextBrushKey;
    }

    public static class CodeAnnotation
    {
        public static object TextBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
    }

    public static class ComboBox
    {
        public static object BorderBrushKey => Control.BorderBrushKey;
        public static object FillBrushKey => Control.FillBrushKey;
        public static object TextBrushKey => Control.TextBrushKey;
        public static object HoverBorderBrushKey => ActiveControl.HoverBorderBrushKey;
        /// <summary>
        /// Resolves through TextBrushKey to Control.TextBrushKey.
        /// </summary>
        public static object HoverTextBrushKey => TextBrushKey;


        /// <summary>
        /// Resolves through HoverBorderBrushKey to ActiveControl.HoverBorderBrushKey.
        /// </summary>
        public static object PushBorderBrushKey => HoverBorderBrushKey;
    }

    public static class ComboBoxPopup
    {
        public static object FillBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
        public static object BorderBrushKey => Popup.BorderBrushKey;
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
        public static object HoverBorderBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object HoverFillBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object HoverTextBrushKey => Control.TextBrushKey;

        public static object SelectedBorderBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object SelectedFillBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object SelectedTextBrushKey { get; set; } = PortableSystemColors.HighlightTextBrushKey;

        public static object SelectedInactiveBorderBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object SelectedInactiveFillBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object SelectedInactiveTextBrushKey { get; set; } = PortableSystemColors.HighlightTextBrushKey;

    }

    public static class BoldListBoxItem
    {
        public static object SelectedFillBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object SelectedTextBrushKey { get; set; } = PortableSystemColors.HighlightTextBrushKey;
    }

    /// <summary>
    /// Base keys forwarded to by BoldPanel, Button, ComboBox and ListBox, so reassigning them
    /// changes all of those.
    /// </summary>
    public static class Control
    {
        public static object ActiveBorderBrushKey { get; set; } = PortableSystemColors.ControlDarkBrushKey;
        public static object BorderBrushKey { get; set; } = PortableSystemColors.ActiveBorderBrushKey;
        public static object FillBrushKey { get; set; } = PortableSystemColors.WindowBrushKey;
        public static object TextBrushKey { get; set; } = PortableSystemColors.ControlTextBrushKey;
    }

    /// <summary>
    /// Its hover border is forwarded to by ComboBox and ListBox.
    /// </summary>
    public static class ActiveControl
    {
        public static object HoverBorderBrushKey { get; set; } = PortableSystemColors.ControlDarkBrushKey;
        public static object FocusedBorderBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
    }

    public static class Grid
    {
        public static object HeaderFillBrushKey { get; set; } = PortableSystemColors.ControlDarkBrushKey;
        public static object HeaderTextBrushKey { get; set; } = PortableSystemColors.ControlTextBrushKey;
        public static object HeaderLineBrushKey { get; set; } = PortableSystemColors.ControlDarkBrushKey;
        public static object LineBrushKey { get; set; } = PortableSystemColors.ControlDarkBrushKey;
    }

    public static class Highlight
    {
        public static object FillBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object TextBrushKey { get; set; } = PortableSystemColors.HighlightTextBrushKey;
    }
}
