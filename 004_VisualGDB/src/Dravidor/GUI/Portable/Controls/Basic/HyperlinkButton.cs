/*
 * A Button subclass with no added members or behavior.
 */
namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class HyperlinkButton : System.Windows.Controls.Button
	{
		public HyperlinkButton()
		{
		}
	}
}
