namespace Dravidor.GUI.Portable.Controls.Basic
{
	/// <summary>
	/// Shows its content (details of an error and the like) only when expanded. Adds no behavior
	/// over Expander; the separate type lets a style target it.
	/// </summary>
	public class SimpleExpander : System.Windows.Controls.Expander
	{
	}
}
