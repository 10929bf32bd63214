/*
 * Base contract for items that can be navigated to by a GoToType, shown with an icon and colored
 * text.
 */
using ZalmeZa.Parsing.SemanticOutline;
using System.Drawing;
using MeldeTia.Text;
using MeldeTia.Trees.Presentable;

namespace CppProjectEngine.CodeExplorer
{
	public interface INavigableItem
	{
		void GoTo(GoToType type);
		GlobalSymbolIcon Icon { get; }
		ColoredTextBlockCollection ColoredBlocks { get; }
	}
}
