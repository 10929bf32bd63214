using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// Proposes where a refactoring script inserts new code into a document.
	/// </summary>
	public interface IInlineCodeInsertionAdviser
	{
		SourceCoordinates SuggestInsertionPoint(EntityManipulationSpecification target);
	}
}
