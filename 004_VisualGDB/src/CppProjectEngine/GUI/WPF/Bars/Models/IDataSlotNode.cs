/*
 * A bar node that shows a symbol icon, quote text and colored text blocks.
 */
using CppProjectEngine.CodeExplorer;
using MeldeTia.Text;

namespace CppProjectEngine.GUI.WPF.Bars.Models
{
	public interface IDataSlotNode
	{
		GlobalSymbolIcon SymbolIcon { get; }
		string QuoteText { get; }
		ColoredTextBlockCollection ColoredBlocks { get; }
	}
}
