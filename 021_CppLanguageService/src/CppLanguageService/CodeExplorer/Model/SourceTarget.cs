using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// A symbol that the current parse of a file points at (e.g. the entity under the cursor): its id in
	/// the file index and where it was found.
	/// </summary>
	public class SourceTarget
	{
		public uint SymbolId;
		public LookupContext Context;
	}
}
