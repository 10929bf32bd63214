namespace Dravidor.GUI.Portable.Controls.Basic
{
	/// <summary>
	/// A flat button that shows its border and fill only while hovered or pushed (the
	/// ThemedCommonColorsAndFonts.HoverButton keys). Adds no behavior over Button; the separate
	/// type lets a style target it.
	/// </summary>
	public class HoverButton : System.Windows.Controls.Button
	{
	}
}
