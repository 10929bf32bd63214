using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using CppProjectEngine.Interfaces;

namespace GalleRio.CppEngine
{
  public enum EngineState
  {
    Inactive,
    Active,
    Error,
  }

  public interface ICppLanguageService
  {
    /// <summary>
    /// Returns the filters that projects receive in IClangCodeSenseCompatibleProject.Initialize.
    /// </summary>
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
    /// <summary>
    /// Moves the parsed state of a source file to its new path after a rename.
    /// </summary>
    bool ReplaceBackendForRenamedFile(string oldPath, string newPath);
    IGlobalTopBarModelProvider GlobalTopBarModelProvider { get; set; }
    /// <summary>
    /// Caps how many relations code jumps will collect.
    /// </summary>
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

  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public enum DeclarationSearchState
  {
    Searching,
    FoundSingleSuggestion,
    FoundMultipleSuggestions,
    FoundNothing
  }

  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public enum CppCodeFormattingEngine { DravidorFormat, ClangFormat }

  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public interface IAdvancedTopBarFixModel : ITopSourceBarModel, IDisposable
  {
    string Text { get; }
    ITopBarControl[] Controls { get; }
  }

  public interface IExtraSuggestedHeaderProvider
  {
    SuggestedHeaderFile[] GetSuggestedHeaderFiles(string sourceFile, string alreadyTypedDirectory);
  }

  public interface IBuildSettingsAccesor
  {
    /// <summary>
    /// Lists the destinations the user can pick for directories discovered while processing
    /// referringFile.
    /// </summary>
    DiscoveredHeaderDirectoryAddContext[] GetSupportedAddContexts(string referringFile);
    /// <summary>
    /// The context must be one of the values returned by GetSupportedAddContexts.
    /// </summary>
    void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories, DiscoveredHeaderDirectoryAddContext context);
    IRemoteFileLocator TryCreateRemoteFileLocator();
  }

  public enum HeaderDiscoveryViewMode
  {
    RemoteItems,
    Files,
    Directories
  }

  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public interface IDeclarationSearchBarModel : ITopSourceBarModel, IDisposable, INotifyPropertyChanged
  {
    string StatusText { get; }
    double SearchProgress { get; }
    void Cancel();
    DeclarationSearchState State { get; }
    string MissingSymbolName { get; }
    bool IsRelevant { get; }
    PossibleIncludedFile[] Suggestions { get; }
    void IncludeFile(PossibleIncludedFile specificFile);
  }

  public struct FormattingEngineSettingsSnapshot
  {
    public CppCodeFormattingEngine DefaultFormattingEngine;
    public bool CheckForClangFormatFiles;
    public bool SynchronizeVSSettings;
  }

  ///<summary>
  /// Client interface - authored by us (but reflection-accessible) and provided to enpoints to receive CFLAGS.
  /// </summary>
  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public interface ICFLAGSDisplayer
  {
    /// <summary>
    /// Receives the flag array exactly as the snapshot stores it, which may be null.
    /// </summary>
    void DisplayFlags(string[] flags);
  }

  public interface IGlobalTopBarModelProvider
  {
    ITopSourceBarModel TryGetModelForSourceFile(string fullPath);
  }
}
