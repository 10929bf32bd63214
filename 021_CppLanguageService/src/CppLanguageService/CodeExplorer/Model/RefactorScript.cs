using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// A refactoring script that the user picked to run on the selected entities: its name and its text.
	/// </summary>
	public class RefactorScript
	{
		public string Name;
		public string Text;
	}
}
