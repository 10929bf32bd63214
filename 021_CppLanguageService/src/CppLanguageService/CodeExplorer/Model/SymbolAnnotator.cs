using System;
using System.Collections.Generic;
using System.Linq;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// Fills in the names and kinds of references from the symbols of a file index.
	/// </summary>
	public class SymbolAnnotator
	{
		readonly SymbolIndex _Index;

		public SymbolAnnotator(SymbolIndex index)
		{
			_Index = index;
		}

		public void LoadNames(NavigableSymbol[] symbols)
		{
			foreach (var s in symbols)
				if (s.SymbolId != uint.MaxValue)
					s.Name = _Index.GetSymbolInfo(s.SymbolId).QualifiedName ?? s.Name;
		}

		public void LoadTypes(NavigableSymbol[] symbols)
		{
			foreach (var s in symbols)
				if (s.SymbolId != uint.MaxValue)
					s.Kind = _Index.GetSymbolInfo(s.SymbolId).Kind;
		}
	}
}
