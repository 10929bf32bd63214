using System.Windows.Media;

/// <summary>
/// The IDE's fonts and colours as WPF values, read at once from the font and colour store and the
/// themed environment colours (the WPF counterpart of GalleRio's CodeVisualSettings). A value that
/// could not be read stays at its default: an empty colour or a null typeface.
/// </summary>
public struct FontColorTheme
{
	/// <summary>
	/// The text editor's colours and font.
	/// </summary>
	public struct CodeColors
	{
		public Color Keyword;
		public Color String;
		public Color Comment;
		public Color NormalText;
		public Color TextEditorBackground;
		public Typeface FontData;
		public double Size;
	}

	public CodeColors SourceCode;

	public Color SelectionForeground;
	public Color SelectionBackground;
	public Color Link;

	public Color Grid;
	public Color ControlBackground;
	public Color ComboBoxText;
	public Color ComboBoxBackground;
	public Color ComboBoxBorder;
	public Color ComboBoxGlyph;
	public Color ComboBoxMouseDownBackground;
	public Color ComboBoxMouseDownBorder;
	public Color ComboBoxMouseOverBackground;
	public Color ComboBoxMouseOverBorder;
	public Color ComboBoxMouseOverGlyph;
	public Color ToolWindowBackground;
	public Color ToolWindowText;
	public Color AdvancedListItemSelectionBackground;
	public Color AdvancedListItemBackground;
	public Color AdvancedListItemForeground;

	/// <summary>
	/// The command window's font (the terminals' font).
	/// </summary>
	public Typeface TerminalFontData;
	public double TerminalFontSize;
}
