using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// Whether navigating to a symbol goes to its declaration or its definition.
	/// </summary>
	public enum NavigationTarget
	{
		Declaration,
		Definition,
	}
}
