/*
 * Declares one node of a symbol search result tree, with colored text, an image, children, flags
 * and an icon, plus hooks for double-click and text refresh.
 */
using System;

namespace GalleRio.IntelliSense
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public interface ISymbolFindResultsNode
	{
		ColoredTextBlockCollection Blocks { get; }
		int ImageIndex { get; }
		ISymbolFindResultsNode[] ChildNodes { get; }
		void OnDoubleClick();
		void TriggerTextUpdate();

		SymbolFindResultNodeFlags Flags { get; }
		SymbolFindResultIcon Icon { get; }
	}
}
