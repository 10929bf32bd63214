using Dravidor.GUI.Portable.AdvancedEditor;

/// <summary>
/// A drop-down button in a line of an editor view; IconKind is what it opens.
/// </summary>
public interface DropDownElement : LineElement
{
	DropDownButtonContent IconKind { get; }

	/// <summary>
	/// The token type whose colour the icon takes; null for the editor's foreground.
	/// </summary>
	IColorMappable IconColor { get; }
}
