using System;
using CppProjectEngine.Settings;
using GJobs.Engine;
using GJobs.Functions;
using OpenIndexer.Concerns.Compiler;
using MeldeTia.RemoteExecution.SSH;
using MeldeTia.Settings;
using MeldeTia.Trees.Presentable;
using MeldeTia.Trees.Presentable.PropertyInspector;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.JIT.References;
using Dravidor.Javascript;
using Dravidor.Javascript.TypeHandling;
using Dravidor.Javascript.TypeHandling.SharpON;
using Dravidor.JavascriptSchemas;
using ZalmeZa.Actions;
using ZalmeZa.Composition;
using ZalmeZa.ComputerVision;
using ZalmeZa.Configuration;
using ZalmeZa.Constants;
using ZalmeZa.DevTools.Graphs.ProjectDependencies;
using ZalmeZa.DevTools.OpenIndexer;
using ZalmeZa.DevTools.OpenIndexerCompatibility.ClangCodeSense;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.OpenIndexer.ClangCodeSense;
using ZalmeZa.OpenIndexer.ClangCodeSense.SimpleForm;
using ZalmeZa.OpenIndexer.CLServer;
using ZalmeZa.Parsing.SemanticOutline;
using ZalmeZa.Resources;
using ZalmeZa.SDKManager;
using ZalmeZa.SmartTagTools;
using System.Windows;

namespace CppProjectEngine.Interfaces
{
	/// <summary>
	/// Represents a language service used by different projects. 
	/// </summary>
	public interface ICppLanguageService
	{
		PathUtilities2 InnerService { get;}

		/// <summary>
		/// isError separates error lines from ordinary log lines.
		/// </summary>
		void ReportLogLine(bool isError, string line);
		void EditGlobalSettings();
		bool IsMainClangFormatSettingsFile(string path);
		IObservableLanguageServiceStatus ObservableStatus { get; }
		/// <summary>
		/// Returns object, so callers must cast to the settings type they expect.
		/// </summary>
		object GetDefaultCodeAnalyzerSettingsForProject(string projectPath);
		/// <summary>
		/// info gives the context that is logged with the exception.
		/// </summary>
		void LogException(Exception ex, string info);
		void DoNotShowCodeExplorerAtStartup();
		void StartErrorFixingSession();
	}
}
