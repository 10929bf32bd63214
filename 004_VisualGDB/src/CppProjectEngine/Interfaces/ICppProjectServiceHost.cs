/*
 * Lists the services a host gives the C++ engine. It finds the code-sense project for a source
 * file, creates symbol cache files, and accesses per-project settings, with a separate check for
 * whether they may be modified. It also bridges to the editor and IDE: it opens files at a range,
 * shows the code explorer, popups, change previews and reference searches, and reports comment
 * tasks and status text. It also exposes theme, image list, features, active editors and debugging
 * state.
 */
using System.Collections.Generic;
using System.Windows;
using GJobs.Functions;
using MeldeTia.Trees.Presentable;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using Dravidor.Editor.DataModel;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.LanguageServices.Interfaces;

namespace CppProjectEngine.Interfaces
{
	public interface ICppProjectServiceHost : ICppProjectServiceHostBase
	{
		string ClangFormatSettingsFile { get; }
		ILanguageServiceImageList CodeCompletionImageList { get; }

		ProjectCodeSense FindProjectForSourceFile(string file);
		void ReportCommentTasksForProject(string fullPath, CommentBasedTaskCollection[] tasks);

		ISymbolCacheFile CreateSymbolCacheFile(string path);
		IProjectSettingsAccessor AccessCodeSenseSettings(string projectPath);

		bool CanModifyCodeSenseSettings(string projectPath);

		/// <summary>
		/// Reattaches only when a project for fullPath is found, unlike ReattachToAllProjects,
		/// which takes no path.
		/// </summary>
		void ReattachToProjectIfFound(string fullPath);

		EditorTheme GetTheme();
		void ShowSmartTagWarningIfNotAlreadyShown();
		IOpenedSourceFileEditor GoTo(string fileName, SourceRange span, bool openInDesigner = false);
		object ControlStyleDictionary { get; }
		bool HasActiveSymbolBrowser { get; }
		bool ShowCodeExplorerAutomatically {get;set;}
		void PreviewChangesInteractively(PreviewChangesRequest rq);
		void OpenCodeExplorer(bool globalsMode, string selectionFQN);
		void ShowRefactorScriptWindow(RefactorScriptContext context);
		ProjectCodeSense GetProjectContainingFile(string file);
		void SynchronizeSettingsWithIDE();
		IEnumerable<ILimitBase> GetCodeSnippetList();
		EntityReferences ShowEntitySelectionPopup(EditorPoint point, EntityReferences[] entities);
		void SetStatusBarText(string text);
		void InvalidateLanguageServiceStateForProject(string fullPath);
		bool ShouldHideHeaderFromIncludeTree(string fullPath);
		EngineFeatures Features { get; }
		string CustomEngineHostExecutable { get; }

		ITopSourceBar CreateTopSourceBar(ITopSourceBarModel model);

		IClangCodeSenseCompatibleProject[] GetAllActiveAdvancedProjects();
		IPopupHost InitiateAIEdit(SymbolId symbolID, SourceCoordinates primaryCoordinates, ScopeBase attachment);
		StructuredEditButton CreateStructuredEditButton(DocumentPath documentPath);
		void ReattachToAllProjects();
		void DisplayReferenceSearchOperation(ISearchProvider search, IRemoteSource progressOperation, ReferenceSearchWindow.ActivationReason reason);
		/// <summary>
		/// Derives the directory that holds workspace state from a base directory.
		/// </summary>
		string GetWorkspaceStateDirectory(string baseDirectory);
		IDocumentHandle2[] ActiveSourceEditors { get; }
		bool IsDebugging { get; }
	}
}
