using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// What a file index puts into the semantic tree it builds for the outline besides the symbols.
	/// </summary>
	[Flags]
	public enum OutlineQueryFlags
	{
		None = 0,
		Blocks = 1,
		IncludeDirectives = 2,
		PreprocessorMacros = 4,
		IncludeTree = 8,
		ScopeLayout = 16,
	}
}
