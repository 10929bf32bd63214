/*
 * Declares contracts that have no implementation here: a parser that finds an expression's bounds
 * in text, a source of project hierarchy events, a per-project store for compiler flags and the
 * project list, and a binder for suggestion session settings. The parser and the binder also
 * inherit BaseLanguageService, IDisposable and ILanguageServiceExtensions.
 */
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;

public interface IFullExpressionParser : BaseLanguageService, IDisposable, ILanguageServiceExtensions
{
	/// <summary>
	/// The bool result reports success; start and end are out values that hold the expression's
	/// bounds in text.
	/// </summary>
	bool TryGetFullExpression(string text, int position, out int start, out int end);
}

public interface IProjectHierarchyEvents
{
	event Action<IVsHierarchy, bool> HierarchyAdded;
	event Action<IVsHierarchy, bool> HierarchyRemoved;
	event Action ProjectsReloaded;
	event Action ReloadCompleted;
}

internal interface ICodeSenseSettingsStore : IDisposable
{
	void ReplaceFlagChunk(CompilerFlagChunkForCodeSense oldChunk, CompilerFlagChunkForCodeSense newChunk);
	void SetProjectFlags(List<KeyValuePair<string, CompilerFlagsForCodeSense>> flags);
	void SetFlagEnabled(string flag, bool enabled);
	void RemoveProject(string project);
	void SetProjectEnabled(string project, bool enabled);
	void SetProjectList(List<string> projects);
	List<string> GetProjectList();
	bool ApplySettings(PerProjectCodeSenseSettings settings);
	string[] SourceFiles { get; }
	string ProjectPath { get; }
	bool IsEnabled { get; }
	void Refresh();
	bool HasProject(string project);
	ConfigurationEntry[] Entries { get; }
}

public interface ISuggestionSessionBinder : BaseLanguageService, IDisposable, ILanguageServiceExtensions
{
	ISuggestionPresenterFactory CustomSuggestionPresenterFactory { get; }
	void BindSessionParametersToPersistentSettings(SuggestionSessionParameters parameters);
}
