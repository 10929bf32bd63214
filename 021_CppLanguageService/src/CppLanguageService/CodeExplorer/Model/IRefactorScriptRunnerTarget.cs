using System;
using System.Collections.Generic;
using CppProjectEngine.CodeExplorer;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using ZalmeZa.Editor.Coordinates;

namespace CppLanguageService.CodeExplorer
{
	/// <summary>
	/// What the refactoring script window runs a script on: the entities, how quotes resolve, the
	/// available scripts, where code goes, and the script chosen in advance (null to let the user pick).
	/// </summary>
	public interface IRefactorScriptRunnerTarget : GJobs.Functions.RefactorScriptContext
	{
		EntityManipulationSpecification Data { get; }
		IInlineNavigableQuoteResolver QuoteResolver { get; }
		IScriptManager ScriptManager { get; }
		IInlineCodeInsertionAdviser CodeInserter { get; }
		RefactorScript SelectedScript { get; }
	}
}
