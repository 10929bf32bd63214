using System.Windows.Media;
using Dravidor.GUI.Portable.Controls.Specialized;

namespace CppProjectEngine.Interfaces
{
	/// <summary>
	/// The editor colours that the host hands to the code-sense views (ICppProjectServiceHost.GetTheme):
	/// the IDE's fonts and colours, with which the preprocessor lens colours the tokens it shows.
	/// The IDE's memory windows are drawn with the same theme (VisualStudioColorProvider.GetMemoryViewTheme):
	/// the colours of addresses, data, changed and unreadable bytes and of the selection, in the
	/// memory windows' font.
	/// </summary>
	public struct EditorTheme
	{
		public FontColorTheme Colors;

		public ColoredTextBlockBrushes.BrushPair Address;
		public ColoredTextBlockBrushes.BrushPair Data;
		public ColoredTextBlockBrushes.BrushPair ChangedData;
		public ColoredTextBlockBrushes.BrushPair UnreadableData;
		public ColoredTextBlockBrushes.BrushPair Selection;

		public Typeface Font;
		public double FontSize;
	}
}
