#region

using System.Windows;
using System.Reflection;

#endregion

#pragma warning disable 419

// ReSharper disable once CheckNamespace
namespace GalleRio
{
	/// <summary>
	/// This class defines the resource keys used to lookup VS colors. By default each key refers to a matching system brush.
	/// It also references the ObfuscationAttribute to avoid obfuscators changing these names silently.
	/// </summary>
	[Obfuscation(Exclude = true)]
	public static class VsBrushKeys
	{
		// ReSharper disable once UnusedMember.Global
		public static object ButtonFaceKey { get; set; } = SystemColors.ControlBrushKey;

		/// <summary>
		/// Gets or sets the brush used for drawing text on a Button
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ButtonTextKey { get; set; } = SystemColors.ControlTextBrushKey;

		/// <summary>
		/// Gets or sets the brush used for drawing the background of a Flat button
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object FlatButtonFaceKey { get; set; } = SystemColors.ControlBrushKey;

		/// <summary>
		/// Gets or sets the brush used for drawing text on a Flat button
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object FlatButtonTextKey { get; set; } = SystemColors.ControlTextBrushKey;

		/// <summary>
		/// Gets or sets the brush used for drawing the border of a flat button
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object FlatButtonBorderKey { get; set; } = SystemColors.ControlDarkBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the background of a button
		/// when the mouse is over the button
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object FlatButtonMouseOverBackgroundKey { get; set; } = SystemColors.ControlBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the background of a button
		/// when the button has been pressed
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object FlatButtonMouseDownBackgroundKey { get; set; } = SystemColors.ControlBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the background of a button
		/// when the button is disabled
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object FlatButtonDisabledBackgroundKey { get; set; } = SystemColors.ControlLightBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the text of a button
		/// when the button is disabled
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object FlatButtonDisabledTextKey { get; set; } = SystemColors.ControlDarkBrushKey;

		/// <summary>
		/// Gets or sets the (brush) used for drawing the border of a tool window
		/// </summary>
		public static object ToolWindowBorderKey { get; set; } = SystemColors.ActiveBorderBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the background of active data tips in the Editor.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object DebuggerDataTipActiveBackgroundKey { get; set; } = SystemColors.ControlBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the background of matched text in data tips in the Editor.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object DebuggerDataTipActiveHighlightKey { get; set; } = SystemColors.ControlLightBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the foreground of matched text in data tips in the Editor.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object DebuggerDataTipActiveHighlightTextKey { get; set; } = SystemColors.ControlTextBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the text of active data tips in the Editor.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object DebuggerDataTipActiveTextKey { get; set; } = SystemColors.ControlTextBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the border of active data tips in the Editor.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object DebuggerDataTipActiveBorderKey { get; set; } = SystemColors.ControlTextBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the background of the combobox
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ComboBoxBackgroundKey { get; set; } = SystemColors.WindowBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the arrow on the combobox
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ComboBoxGlyphKey { get; set; } = SystemColors.ControlTextBrushKey;

		/// <summary>
		/// Gets or sets the brush used in the grid for the control's grid-lines, and
		/// for the divider lines that appear between the column header panels
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object GridLineKey { get; set; } = SystemColors.ControlDarkBrushKey;

		/// <summary>
		/// Gets or sets the brush used for the background of the headers (columns and rows) in the grid
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object GridHeadingBackgroundKey { get; set; } = SystemColors.ControlDarkBrushKey;

		/// <summary>
		/// Gets or sets the brush used for the text in the headers of the grid
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object GridHeadingTextKey { get; set; } = SystemColors.ControlTextBrushKey;

		/// <summary>
		/// Gets or sets the brush used for the border of the active window
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ActiveBorderKey { get; set; } = SystemColors.ControlDarkBrushKey;

		/// <summary>
	    /// Gets or sets the brush used for painting the border of the combobox
	    /// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ComboBoxBorderKey { get; set; } = SystemColors.ActiveBorderBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the background when the combobox has been pressed
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ComboBoxMouseDownBackgroundKey { get; set; } = SystemColors.HighlightBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the border when the combobox has been pressed
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ComboBoxMouseDownBorderKey { get; set; } = SystemColors.ActiveBorderBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the background when the
		/// mouse is over the combobox
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ComboBoxMouseOverBackgroundGradientKey { get; set; } = SystemColors.ControlBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the border when the
		/// mouse is over the combobox
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ComboBoxMouseOverBorderKey { get; set; } = SystemColors.HighlightBrushKey;

		// ReSharper disable once UnusedMember.Global
		public static object CommandBarSelectedKey { get; set; } = SystemColors.HighlightBrushKey;

		/// <summary>
		/// Gets or sets the brush used for drawing the text of a selected command bar item.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object CommandBarTextSelectedKey { get; set; } = SystemColors.ControlTextBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the Glyph on the combobox
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ComboBoxMouseOverGlyphKey { get; set; } = SystemColors.HighlightTextBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the background of the popup window
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ComboBoxPopupBackgroundBeginKey { get; set; } = SystemColors.ControlBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the border of the popup window
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ComboBoxPopupBorderKey { get; set; } = SystemColors.ActiveBorderBrushKey;

		/// <summary>
		/// Gets or sets the brush used for drawing the background of tool windows
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ToolWindowBackgroundKey { get; set; } = SystemColors.ControlBrushKey;

		/// <summary>
		/// Gets or sets the brush used for the command bar item background gradient when the left button is down
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object CommandBarMouseDownBackgroundGradientKey { get; set; } = SystemColors.MenuHighlightBrushKey;

		// ReSharper disable once UnusedMember.Global
		public static object CommandBarMouseOverBackgroundGradientKey { get; set; } = SystemColors.MenuHighlightBrushKey;

		// ReSharper disable once UnusedMember.Global
		public static object CommandBarMouseDownBorderKey { get; set; } = SystemColors.HighlightBrushKey;

		/// <summary>
		/// Gets or sets the brush for the border when the mouse is over the item.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object CommandBarMouseOverBorderKey { get; set; } = SystemColors.HighlightBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the border of the toggled buttons
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object CommandBarSelectedBorderKey { get; set; } = SystemColors.HighlightBrushKey;

		/// <summary>
		/// Gets or sets the (brush) used for command bar gradient beginning
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object CommandBarGradientKey { get; set; } = SystemColors.ControlBrushKey;

		/// <summary>
		/// Gets or sets the brush for text in command bars,tools, popups
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object CommandBarTextActiveKey { get; set; } = SystemColors.ControlTextBrushKey;

		/// <summary>
		/// Gets or sets the brush used for highlight color of the toggled buttons
		/// </summary>
		public static object HighlightKey { get; set; } = SystemColors.HighlightBrushKey;

		/// <summary>
		/// Gets or sets the brush used for highlight colored text
		/// </summary>
		public static object HighlightTextKey { get; set; } = SystemColors.HighlightTextBrushKey;

		/// <summary>
		/// Gets or sets the brush used for drawing the border of the Smart tag
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object SmartTagHoverBorderKey { get; set; } = SystemColors.ControlLightBrushKey;

		/// <summary>
		/// Gets or sets the brush used for drawing the fill area of a Smart tag
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object SmartTagHoverFillKey { get; set; } = SystemColors.ControlLightBrushKey;

		/// <summary>
		/// Gets or sets the brush used for drawing the text area of a Smart tag
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object SmartTagHoverTextKey { get; set; } = SystemColors.ControlTextBrushKey;

		/// <summary>
		/// Gets or sets the brush used for painting the Balloon Help background.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ScreenTipBackgroundKey { get; set; } = SystemColors.ControlLightBrushKey;

		/// <summary>
		/// Gets or sets the brush used for drawing the balloon help border.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ScreenTipBorderKey { get; set; } = SystemColors.ControlLightBrushKey;

		/// <summary>
		/// Gets or sets the brush used for helpscreen text.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ScreenTipTextKey { get; set; } = SystemColors.ControlTextBrushKey;

		/// <summary>
		/// Gets or sets the brush used for drawing the border of branded UI elements, such as the Start Page.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object BrandedUIBorderKey { get; set; } = SystemColors.WindowBrushKey;

		/// <summary>
		/// Gets or sets the brush used for drawing the fill of branded UI elements, such as the Start Page.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object BrandedUIFillKey { get; set; } = SystemColors.ControlBrushKey;

		/// <summary>
		/// Gets or sets the brush used for highlight color of the toolbox icons.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object ToolboxIconHighlightKey { get; set; } = SystemColors.ControlLightBrushKey;

		/// <summary>
		/// Gets or sets the brush used for hyperlink text inside a panel (i.e. tool window).
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object PanelHyperlinkKey { get; set; } = SystemColors.HighlightBrushKey;

		/// <summary>
		/// Gets or sets the brush used for hyperlink text inside a panel (i.e. tool window) when the cursor is hovering over a link.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object PanelHyperlinkHoverKey { get; set; } = SystemColors.HighlightBrushKey;

		/// <summary>
		/// Gets or sets the brush used for hyperlink text inside a panel (i.e. tool window) when the user is pressing the mouse cursor down on
		/// a link.
		/// </summary>
		// ReSharper disable once UnusedMember.Global
		public static object PanelHyperlinkPressedKey { get; set; } = SystemColors.HighlightBrushKey;

        // ReSharper disable once UnusedMember.Global
        public static object ScrollBarBackgroundKey { get; set; } = SystemColors.ControlBrushKey;

        // ReSharper disable once UnusedMember.Global, InconsistentNaming
        public static object StartPageTextHeadingKey { get; set; } = SystemColors.ControlBrushKey;

        // ReSharper disable once UnusedMember.Global
        public static object DebuggerDataTipInactiveBackgroundKey { get; set; } = SystemColors.ControlBrushKey;

        /// <summary>
        /// Selection background in list boxes. It falls back to the system highlight brush until a
        /// theme assigns a key of its own.
        /// </summary>
        public static object ListBoxSelectionBackgroundKey { get; set; } = SystemColors.HighlightBrushKey;
		/// <summary>
		/// Background used for sorting indicators. It falls back to the window brush, so it matches
		/// plain list backgrounds until a theme overrides it.
		/// </summary>
		public static object SortBackgroundKey		 { get; set; } = SystemColors.WindowBrushKey;
	}
}
