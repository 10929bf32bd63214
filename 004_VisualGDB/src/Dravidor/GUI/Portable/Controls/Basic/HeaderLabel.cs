/*
 * A Label subclass with no added members or behavior.
 */
namespace Dravidor.GUI.Portable.Controls.Basic
{
	public class HeaderLabel : System.Windows.Controls.Label
	{
		public HeaderLabel()
		{
		}
	}
}
