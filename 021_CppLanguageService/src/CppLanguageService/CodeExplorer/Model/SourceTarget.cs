using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// A symbol that the current parse of a file points at (e.g. the entity under the cursor): its id in
	/// the file index, where it was found and its fully qualified name (the globals view selects the
	/// symbol of that name when it follows the cursor).
	/// </summary>
	public class SourceTarget
	{
		public uint SymbolId;
		public LookupContext Context;
		public string FullyQualifiedName;
	}
}
