using System;
using System.Collections.Generic;
using System.Linq;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// How a symbol occurs at a reference of the file index: declared, defined, or used.
	/// </summary>
	public enum ReferenceKind
	{
		Use,
		Declaration,
		Definition,
	}
}
