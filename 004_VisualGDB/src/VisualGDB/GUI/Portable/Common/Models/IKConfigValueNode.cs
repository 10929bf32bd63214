/*
 * KConfig value tree node: checked state, value, error text and bold flag, plus the inherited
 * presentable, change-notifying and favorite traits.
 */
using MeldeTia.Trees.Presentable;

namespace VisualGDB.GUI.Portable.Common.Models
{
	public interface IKConfigValueNode : IPresentableTreeNodeWithHighlightBlocks, ITreeItem, IChangeNotifier2, IKConfigNodeWithFavoriteFlag
	{
		bool IsChecked { get; set; }
		string Value { get; set; }
		string ErrorText { get; }
		bool IsBold { get; }
	}
}
