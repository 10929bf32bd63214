using System;
using System.Collections.Generic;
using System.Linq;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// The references a code-sense document found for a symbol (SourceFile.FindReferences).
	/// </summary>
	public class ReferenceSearchResult
	{
		public NavigableSymbol[] Symbols;
	}
}
