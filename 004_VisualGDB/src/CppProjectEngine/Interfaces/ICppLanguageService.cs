/*
 * Shared language service surface for projects. It exposes path utilities and an observable
 * status, routes log lines and exceptions, and tells whether a path is the main clang-format
 * settings file. Other members open global settings, give default analyzer settings for a project
 * path, suppress the code explorer at startup and start error fixing.
 */
using System;
using CppProjectEngine.Settings;
using MeldeTia.Settings;
using MeldeTia.Trees.Presentable;
using Dravidor.GUI.Portable.Abstractions;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Parsing.SemanticOutline;
using System.Windows;

namespace CppProjectEngine.Interfaces
{
	/// <summary>
	/// Represents a language service used by different projects. 
	/// </summary>
	public interface ICppLanguageService
	{
		PathUtilities2 InnerService { get;}

		void ReportLogLine(bool isError, string line);
		void EditGlobalSettings();
		bool IsMainClangFormatSettingsFile(string path);
		IObservableLanguageServiceStatus ObservableStatus { get; }
		object GetDefaultCodeAnalyzerSettingsForProject(string projectPath);
		void LogException(Exception ex, string info);
		void DoNotShowCodeExplorerAtStartup();
		void StartErrorFixingSession();
	}
}
