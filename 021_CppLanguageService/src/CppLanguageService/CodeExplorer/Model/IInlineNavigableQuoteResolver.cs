using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// Turns a quote of code in a refactoring script into the source location it quotes.
	/// </summary>
	public interface IInlineNavigableQuoteResolver
	{
		SourceRange ResolveQuote(string quote);
	}
}
