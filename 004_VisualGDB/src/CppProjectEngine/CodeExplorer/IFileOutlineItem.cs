/*
 * Describes an outline entry that extends a navigable item with command execution, display state
 * such as graying, secondary text, tooltip and frame, and a favorite flag.
 */
using ZalmeZa.Parsing.SemanticOutline;
using MeldeTia.Trees.Presentable;

namespace CppProjectEngine.CodeExplorer
{
	public interface IFileOutlineItem : INavigableItem
	{
		void RunCommand(OutlineItemCommand command);
		bool IsGrayedOut { get; }
		string SecondaryText { get; }
		IDynamicTooltip Tooltip { get; }
		bool ShowFrame { get; }
		bool IsFavorite { get; set; }
		bool CanFavorite { get; }
		SemanticTreeNodeHighlight Highlight { get; }
	}
}
