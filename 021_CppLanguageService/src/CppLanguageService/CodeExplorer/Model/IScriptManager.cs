using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// Lists the refactoring scripts available to a document.
	/// </summary>
	public interface IScriptManager
	{
		RefactorScript[] Scripts { get; }
	}
}
