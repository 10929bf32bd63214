/*
 * Interface exposing a read-only name and a read-only collection of colored text blocks.
 */
using MeldeTia.Text;

namespace GardaTec.Debugging.ToolWindows
{
	public interface IRegisterGroupNode
	{
		string Name { get; }
		ColoredTextBlockCollection HighlightBlocks { get; }
	}
}
