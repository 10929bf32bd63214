using System.Linq;
using System.Windows;
using MeldeTia.Trees.Presentable;
using MeldeTia.Text;

namespace MeldeTia.Trees.Presentable
{
	/// <summary>Represents an editable node of an editable hierarchical tree.</summary>
	public interface IEditableTreeNode : ITreeItem, IChangeNotifier2
	{
		/// <summary>The label currently being edited.</summary>
		string RenameLabel { get; set; }
		/// <summary>Indicates a flag whether the node is being edited right now.</summary>
		bool IsRenaming { get; }
		/// <summary>Indicates a flag whether the node has unsaved changes.</summary>
		bool IsUnsaved { get; }
		/// <summary>Gets an icon for the tree node.</summary>
		object Icon { get; }
		/// <summary>Gets editing capabilities for the tree node.</summary>
		EditCapabilities EditingCapabilities { get; }
		/// <summary>Gets highlight blocks for coloring portions of text.</summary>
		ColoredTextBlockCollection HighlightBlocks { get; }
		/// <summary>Gets or sets a flag whether  the node is checked.</summary>
		bool? VisibleCheckState { get; set; }
		/// <summary>Detaches the node from parent.</summary>
		void DetachFromParent();
		/// <summary>Drops the tree node into another tree node.</summary>
		/// <param name="target">Tree node to place the source tree node into.</param>
		void DropInto(IEditableTreeNode target);
		/// <summary>Updates the renaming state.</summary>
		void UpdateRenamingState(RenameAction action);
	}
}
