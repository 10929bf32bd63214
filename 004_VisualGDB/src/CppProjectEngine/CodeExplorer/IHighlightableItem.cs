/*
 * Exposes an item's name together with its text split into colored blocks.
 */
using MeldeTia.Text;

namespace CppProjectEngine.CodeExplorer
{
	public interface IHighlightableItem
	{
		string Name { get; }
		ColoredTextBlockCollection ColoredBlocks { get; }
	}
}
