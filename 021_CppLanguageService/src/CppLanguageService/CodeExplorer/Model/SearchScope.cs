using System;
using System.Collections.Generic;
using System.Linq;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// Where a reference search of a code-sense document looks.
	/// </summary>
	public enum SearchScope
	{
		CurrentFile,
		AllFiles,
	}
}
