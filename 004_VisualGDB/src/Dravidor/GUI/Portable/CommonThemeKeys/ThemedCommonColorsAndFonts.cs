/*
 * Holds, for each kind of themed element, the resource keys its styles look up for brushes and
 * fonts, so a theme can repoint a key without touching the styles. Settable properties start on
 * system colour keys taken from PortableSystemColors. Expression-bodied properties forward to
 * another class's key on every read, so they follow any later reassignment of that key. Most
 * forwarding ends at Control or ActiveControl. Fonts adds ProvideDefaultFonts, which writes
 * fallback values into the application's resources for font keys that nothing resolves yet.
 */
using System;
using System.Windows;
using Dravidor.GUI.Portable.Theming.Auxiliary;


namespace Dravidor.GUI.Portable.CommonThemeKeys
{
    /// <summary>
    /// Only the text key follows Control; the border and fill keys are BoldPanel's own.
    /// </summary>
    public static class BoldPanel
    {
        public static object BorderBrushKey { get; set; } = PortableSystemColors.WindowBrushKey;
        public static object FillBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
        /// <summary>
        /// This is read on each access, so assigning Control.TextBrushKey also changes the panel
        /// text. Control here is the static class in this namespace.
        /// </summary>
        public static object TextBrushKey => Control.TextBrushKey;
    }

    public static class Button
    {
        public static object FillBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
        public static object BorderBrushKey { get; set; } = PortableSystemColors.ActiveBorderBrushKey;
        public static object TextBrushKey => Control.TextBrushKey;
        /// <summary>
        /// Hover text has no setter and reads Control.TextBrushKey, so normal and hover text always
        /// resolve to the same key.
        /// </summary>
        public static object HoverTextBrushKey => Control.TextBrushKey;
        public static object DefaultButtonBorderBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object HoverFillBrushKey { get; set; } = PortableSystemColors.ControlDarkBrushKey;
        /// <summary>
        /// Push fill starts on the same system key as the normal fill, but it is a separate
        /// property, so a theme can change one without the other.
        /// </summary>
        public static object PushFillBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
        public static object PushTextBrushKey { get; set; } = PortableSystemColors.ControlTextBrushKey;
    }

    public static class CodeAnnotation
    {
        public static object TextBrushKey { get; set; } = PortableSystemColors.ControlTextBrushKey;
    }

    /// <summary>
    /// ComboBox owns no keys of its own: every member forwards, so its look is set through Control
    /// and ActiveControl.
    /// </summary>
    public static class ComboBox
    {
        public static object BorderBrushKey => Control.BorderBrushKey;
        public static object FillBrushKey => Control.FillBrushKey;
        public static object TextBrushKey => Control.TextBrushKey;
        public static object HoverBorderBrushKey => ActiveControl.HoverBorderBrushKey;
        /// <summary>
        /// Hover text is the normal text key, which in turn is Control.TextBrushKey.
        /// </summary>
        public static object HoverTextBrushKey => TextBrushKey;


        /// <summary>
        /// This takes two hops: it reads HoverBorderBrushKey, which reads
        /// ActiveControl.HoverBorderBrushKey, so pressed and hovered borders always match.
        /// </summary>
        public static object PushBorderBrushKey => HoverBorderBrushKey;
    }

    public static class ComboBoxPopup
    {
        public static object FillBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
        /// <summary>
        /// The fill is ComboBoxPopup's own settable key and does not follow Popup.FillBrushKey;
        /// only the border is shared.
        /// </summary>
        public static object BorderBrushKey => Popup.BorderBrushKey;
    }

    /// <summary>
    /// ListBox mirrors ComboBox: every key forwards to Control or ActiveControl.
    /// </summary>
    public static class ListBox
    {
        public static object BorderBrushKey => Control.BorderBrushKey;
        public static object FillBrushKey => Control.FillBrushKey;
        public static object TextBrushKey => Control.TextBrushKey;
        public static object HoverBorderBrushKey => ActiveControl.HoverBorderBrushKey;
    }

    /// <summary>
    /// Hover, selected and selected-while-inactive states each have border, fill and text keys.
    /// Every one of them except hover text is a separate settable property starting on a highlight
    /// key.
    /// </summary>
    public static class ListBoxItem
    {
        public static object HoverBorderBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object HoverFillBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        /// <summary>
        /// Unlike the selected text keys, hover text follows Control's text key rather than
        /// HighlightTextBrushKey.
        /// </summary>
        public static object HoverTextBrushKey => Control.TextBrushKey;

        public static object SelectedBorderBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object SelectedFillBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object SelectedTextBrushKey { get; set; } = PortableSystemColors.HighlightTextBrushKey;

        public static object SelectedInactiveBorderBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object SelectedInactiveFillBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object SelectedInactiveTextBrushKey { get; set; } = PortableSystemColors.HighlightTextBrushKey;

    }

    /// <summary>
    /// These are separate properties from ListBoxItem's selected keys, so changing one class leaves
    /// the other as it was.
    /// </summary>
    public static class BoldListBoxItem
    {
        public static object SelectedFillBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object SelectedTextBrushKey { get; set; } = PortableSystemColors.HighlightTextBrushKey;
    }

    /// <summary>
    /// These are the base keys that BoldPanel, Button, ComboBox, ListBox and ListBoxItem forward
    /// to. Reassigning one changes all of those at their next read.
    /// </summary>
    public static class Control
    {
        public static object ActiveBorderBrushKey { get; set; } = PortableSystemColors.ControlDarkBrushKey;
        public static object BorderBrushKey { get; set; } = PortableSystemColors.ActiveBorderBrushKey;
        public static object FillBrushKey { get; set; } = PortableSystemColors.WindowBrushKey;
        public static object TextBrushKey { get; set; } = PortableSystemColors.ControlTextBrushKey;
    }

    public static class ActiveControl
    {
        /// <summary>
        /// ComboBox and ListBox read this for their hover border, and ComboBox also reads it for
        /// its pressed border.
        /// </summary>
        public static object HoverBorderBrushKey { get; set; } = PortableSystemColors.ControlDarkBrushKey;
        public static object FocusedBorderBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
    }

    public static class Grid
    {
        /// <summary>
        /// Three of Grid's four keys start on ControlDarkBrushKey; only the header text differs.
        /// </summary>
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

    /// <summary>
    /// HoverButton covers the hover, pushed and checked states; it has no keys of its own for the
    /// normal state.
    /// </summary>
    public static class HoverButton
    {
        public static object HoverBorderBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
        public static object HoverFillBrushKey { get; set; } = PortableSystemColors.ControlTextBrushKey;

        public static object PushBorderBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object PushFillBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object PushTextBrushKey { get; set; } = PortableSystemColors.HighlightTextBrushKey;

        public static object CheckedBorderBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object CheckedFillBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object CheckedTextBrushKey { get; set; } = PortableSystemColors.HighlightTextBrushKey;
    }

    public static class Hyperlink
    {
        /// <summary>
        /// All three link states start on the same highlight key, so links look alike in every
        /// state until a theme sets them apart.
        /// </summary>
        public static object HoverBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object NormalBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
        public static object PushBrushKey { get; set; } = PortableSystemColors.HighlightBrushKey;
    }

    /// <summary>
    /// Its border is forwarded to by ComboBoxPopup.
    /// </summary>
    public static class Popup
    {
        public static object BorderBrushKey { get; set; } = PortableSystemColors.ControlTextBrushKey;
        public static object FillBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
        public static object TextBrushKey { get; set; } = PortableSystemColors.ControlTextBrushKey;
    }

    public static class ScrollBar
    {
        public static object FillBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
        /// <summary>
        /// The scroll bar border starts on the inactive border key, unlike Control's border, which
        /// starts on the active one.
        /// </summary>
        public static object BorderBrushKey { get; set; } = PortableSystemColors.InactiveBorderBrushKey;

        /// <summary>
        /// Thumb keys are settable; the glyph keys below have no setter and read these.
        /// </summary>
        public static object ThumbBrushKey { get; set; } = PortableSystemColors.ScrollBarBrushKey;
        public static object HoverThumbBrushKey { get; set; } = PortableSystemColors.ScrollBarBrushKey;
        public static object PressedThumbBrushKey { get; set; } = PortableSystemColors.ScrollBarBrushKey;

        /// <summary>
        /// Glyphs follow the thumb keys, so the arrows and the thumb share a colour.
        /// </summary>
        public static object GlyphBrushKey => ThumbBrushKey;
        public static object HoverGlyphBrushKey => HoverThumbBrushKey;
        public static object PressedGlyphBrushKey => PressedThumbBrushKey;
    }

    public static class TextBox
    {
        public static object ReadOnlyFillBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
    }

    public static class ToolBar
    {
        public static object FillBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
        public static object TextBrushKey { get; set; } = PortableSystemColors.ControlTextBrushKey;
        public static object SeparatorBrushKey { get; set; } = PortableSystemColors.GrayTextBrushKey;
    }

    public static class Tooltip
    {
        /// <summary>
        /// Tooltip's keys are not read by DockedTip. The two classes start on the same system keys
        /// but are assigned separately.
        /// </summary>
        public static object BorderBrushKey { get; set; } = PortableSystemColors.ControlLightBrushKey;
        public static object FillBrushKey { get; set; } = PortableSystemColors.ControlLightBrushKey;
        public static object TextBrushKey { get; set; } = PortableSystemColors.ControlTextBrushKey;
    }

    /// <summary>
    /// Tips docked into an editor; themes give them the tooltip colours.
    /// </summary>
    public static class DockedTip
    {
        public static object BorderBrushKey { get; set; } = PortableSystemColors.ControlLightBrushKey;
        public static object FillBrushKey { get; set; } = PortableSystemColors.ControlLightBrushKey;
        public static object TextBrushKey { get; set; } = PortableSystemColors.ControlTextBrushKey;
    }

    public static class DockedSettingsView
    {
        /// <summary>
        /// The settings list and page backgrounds are two keys, so a theme can tell them apart.
        /// </summary>
        public static object ListBackgroundBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
        public static object PageBackgroundBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
    }

    public static class Wizard
    {
        public static object PageFillBrushKey { get; set; } = PortableSystemColors.ControlBrushKey;
    }

    /// <summary>
    /// Resource keys of the fonts. The control keys start as the system message font; the code,
    /// terminal and header keys are this library's own until a theme points them at the host's.
    /// </summary>
    public static class Fonts
    {
        public static object ControlFontFamilyKey { get; set; } = SystemFonts.MessageFontFamilyKey;
        public static object ControlFontSizeKey { get; set; } = SystemFonts.MessageFontSizeKey;
        /// <summary>
        /// These are ComponentResourceKeys owned by the Fonts type. They resolve only once
        /// ProvideDefaultFonts or a theme stores a value under them.
        /// </summary>
        public static object HeaderFontSizeKey { get; set; } = new ComponentResourceKey(typeof(Fonts), "HeaderFontSize");
        public static object CodeFontFamilyKey { get; set; } = new ComponentResourceKey(typeof(Fonts), "CodeFontFamily");
        public static object CodeFontSizeKey { get; set; } = new ComponentResourceKey(typeof(Fonts), "CodeFontSize");
        public static object TerminalFontFamilyKey { get; set; } = new ComponentResourceKey(typeof(Fonts), "TerminalFontFamily");
        public static object TerminalFontSizeKey { get; set; } = new ComponentResourceKey(typeof(Fonts), "TerminalFontSize");

        /// <summary>
        /// Gives each key that the application's resources do not resolve yet a default value:
        /// a monospaced font for code and terminal, and a header a third larger than the control
        /// font. Keys that already resolve (host fonts, values loaded earlier) are kept.
        /// </summary>
        public static void ProvideDefaultFonts()
        {
            var app = Application.Current;
            // With no current Application there are no application resources to fill, so the
            // method does nothing.
            if (app == null)
                return;

            // This single FontFamily holds a comma-separated fallback list and is shared by the
            // code and terminal defaults.
            var codeFont = new System.Windows.Media.FontFamily("Consolas, Courier New");
            // This is read before any default is written. It falls back to the system message size
            // when the key is unresolved or its value is not a double.
            var controlSize = app.TryFindResource(ControlFontSizeKey) as double? ?? SystemFonts.MessageFontSize;

            ProvideIfMissing(app, ControlFontFamilyKey, SystemFonts.MessageFontFamily);
            ProvideIfMissing(app, ControlFontSizeKey, SystemFonts.MessageFontSize);
            // Examples: a control size of 12 gives Math.Round(16.0) = 16; a size of 11 gives
            // 14.67, which rounds to 15.
            ProvideIfMissing(app, HeaderFontSizeKey, Math.Round(controlSize * 4 / 3));
            ProvideIfMissing(app, CodeFontFamilyKey, codeFont);
            ProvideIfMissing(app, CodeFontSizeKey, 13.0);
            // This runs after the code keys are filled, so unresolved terminal keys take whatever
            // the code keys now resolve to, whether a host value or the default just written. The
            // codeFont and 13.0 fallbacks apply only if that lookup still fails.
            ProvideIfMissing(app, TerminalFontFamilyKey, app.TryFindResource(CodeFontFamilyKey) ?? codeFont);
            ProvideIfMissing(app, TerminalFontSizeKey, app.TryFindResource(CodeFontSizeKey) ?? 13.0);
        }

        static void ProvideIfMissing(Application app, object key, object value)
        {
            // A null key is skipped, and a key that already resolves, whatever its value, is left
            // alone, so calling ProvideDefaultFonts again adds nothing.
            if (key != null && app.TryFindResource(key) == null)
                app.Resources[key] = value;
        }
    }
}
