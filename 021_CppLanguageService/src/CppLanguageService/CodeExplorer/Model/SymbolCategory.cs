using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// The broad category of a symbol kind, as the outline filters variables.
	/// </summary>
	public enum SymbolCategory
	{
		Other,
		Function,
		Variable,
	}
}
