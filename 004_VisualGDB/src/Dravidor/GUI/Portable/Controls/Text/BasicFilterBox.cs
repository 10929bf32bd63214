namespace Dravidor.GUI.Portable.Controls.Text
{
	/// <summary>
	/// The text box above a filtered list or tree. The screens use its TextChanged and KeyDown
	/// events; the separate type lets a style target it.
	/// </summary>
	public class BasicFilterBox : System.Windows.Controls.TextBox
	{
	}
}
