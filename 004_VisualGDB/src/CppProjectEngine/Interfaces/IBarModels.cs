/*
 * Declares declaration search states, a tree node for symbol find results, and flags that classify
 * each result; nodes nest through ChildNodes and expose text, image, icon and double-click
 * handling.
 */
using CppProjectEngine.CodeExplorer;
using ZalmeZa.Tools;
using System;

namespace CppProjectEngine.Interfaces
{
	public enum DeclarationSearchState
	{
		Searching,
		FoundSingleSuggestion,
		FoundMultipleSuggestions,
		FoundNothing,
	}

	public interface ISymbolFindResultsNode
	{
		MeldeTia.Text.ColoredTextBlockCollection Blocks { get; }
		Enum Image { get; }
		ISymbolFindResultsNode[] ChildNodes { get; }
		void OnDoubleClick();
		void TriggerTextUpdate();
		SymbolFindResultNodeFlags Flags { get; }
		SymbolFindResultIcon Icon { get; }
	}

	/// <summary>
	/// Each value is a power of two so several can be combined with bitwise OR; the sequence skips
	/// 2, going from 1 to 4.
	/// </summary>
	[Flags]
	public enum SymbolFindResultNodeFlags
	{
		None = 0,
		IsSynthetic = 1,
		IsWrite = 4,
		IsMacro = 8,
		IsDeclaration = 16,
		IsCall = 32,
		IsSizeof = 64,
		IsAddressOf = 128,
		IsTypeConversion = 256,
		IsVariableDeclaration = 512,
		IsOtherReference = 1024,
	}
}
