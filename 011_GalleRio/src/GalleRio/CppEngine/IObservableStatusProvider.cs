/*
 * Declares the services the C++ language service offers other components: flag filters, logging,
 * clang-format and formatting settings, an observable status, moving a backend when a file is
 * renamed, and access to fonts and colors. IGlobalTopBarModelProvider maps a file's full path to a
 * top source bar model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using CppProjectEngine.Interfaces;

namespace GalleRio.CppEngine
{
  public interface ICppLanguageService
  {
    CFLAGSFilters GetCFLAGSFilters();
    void ReportLogLine(bool isError, string line);

    bool EnableHeaderDiscovery { get; set; }
    bool SynchronizeClangFormatSettings { get; set; }
    FormattingEngineSettingsSnapshot FormattingEngineSettings { get; set; }
    bool IsMainClangFormatSettingsFile(string path);

    IObservableLanguageServiceStatus ObservableStatus { get; }
    void ReparseActiveSourceFileAfterBuild();

    object GetDefaultCodeAnalyzerSettingsForProject(string projectPath);
    object CodeAnnotationManager { get; }
    bool ReplaceBackendForRenamedFile(string oldPath, string newPath);
    IGlobalTopBarModelProvider GlobalTopBarModelProvider { get; set; }
    int CodeJumpsRelationLimit { get; }

    KeyValuePair<string, string>[] GetBuiltinFormattingStyles();

    void LogException(Exception ex, string info);
    string CodeDBSubfolderName { get; }
    IFontsAndColorsReader FontsAndColors { get; }

    string LastKnownActiveDocument { get; }
    string GetAnnotatedKeywords();
    void EditGlobalSettings();

    void DoNotShowCodeExplorerAtStartup();
  }

  public interface IGlobalTopBarModelProvider
  {
    /// <summary>
    /// Takes a full path, so callers holding a project-relative path must resolve it first.
    /// </summary>
    ITopSourceBarModel TryGetModelForSourceFile(string fullPath);
  }
}
