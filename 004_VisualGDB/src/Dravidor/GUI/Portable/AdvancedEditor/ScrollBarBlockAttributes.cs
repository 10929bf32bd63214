using System.Windows.Media;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// The look of an overlay block: filled with Brush, or, when Outline is set, only framed by it.
	/// </summary>
	public struct ScrollBarBlockAttributes
	{
		public readonly Brush Brush;
		public readonly bool Outline;

		public ScrollBarBlockAttributes(Brush brush, bool outline)
		{
			Brush = brush;
			Outline = outline;
		}
	}
}
