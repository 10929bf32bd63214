using System.Drawing;

namespace SharpGraphLib
{
	/// <summary>
	/// A GraphView that follows the system's window colors, as the tool windows around it do.
	/// </summary>
	public class ThemableGraphViewer : GraphView
	{
		public ThemableGraphViewer()
		{
			BackColor = SystemColors.Window;
			ForeColor = SystemColors.WindowText;
		}
	}
}
