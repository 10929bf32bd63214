using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Scroll bar colours (the host replaces them with its theme's) and the sizes of overlay
	/// blocks: a block is never shorter than MinimumHighlightBlockLength pixels, and blocks closer
	/// than MinimumHighlightBlockSpacing pixels are merged.
	/// </summary>
	public class ScrollBarTheme
	{
		public Brush Background = SystemColors.ControlBrush;
		public Brush ThumbColor = SystemColors.ControlDarkBrush;
		public Brush ButtonColor = SystemColors.ControlDarkDarkBrush;
		public Brush ThumbHoverColor = SystemColors.ControlDarkDarkBrush;
		public Brush ButtonHoverColor = SystemColors.ControlTextBrush;

		public int MinimumHighlightBlockLength = 3;
		public int MinimumHighlightBlockSpacing = 2;
	}
}
