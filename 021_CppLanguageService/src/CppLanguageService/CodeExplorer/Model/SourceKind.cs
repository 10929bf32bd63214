using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// Which location of an entity a file index lookup asks for.
	/// </summary>
	public enum SourceKind
	{
		Any,
		Definition,
		Declaration,
		Spelling,
	}
}
