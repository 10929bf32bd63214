using System;
using System.Collections.Generic;
using System.Linq;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// An entity of a parsed file that encloses other code (a function, a class): its range, the symbol
	/// that declares it, and that symbol's name and kind.
	/// </summary>
	public class ScopeInfo
	{
		public SourceRange Range;
		public DeclarationInfo Declaration;
		public SymbolIndex.SymbolCursor Cursor;
		public SymbolIndex.SymbolInfo Info;

		public SourceCoordinates End => Range.End;

		public SourceRange GetRange() => Range;

		public class DeclarationInfo
		{
			public uint Id;
		}
	}
}
