using MeldeTia.Text;

namespace MeldeTia.Trees.Presentable
{
	/// <summary>Represents a tree node whose text can be colored in portions.</summary>
	public interface IPresentableTreeNodeWithHighlightBlocks : ITreeItem, IChangeNotifier2
	{
		/// <summary>Gets highlight blocks for coloring portions of text.</summary>
		ColoredTextBlockCollection HighlightBlocks { get; }
	}
}
