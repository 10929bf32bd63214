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

  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public enum DeclarationSearchState
  {
    Searching,
    FoundSingleSuggestion,
    FoundMultipleSuggestions,
    FoundNothing
  }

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

  [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
  public enum CppCodeFormattingEngine { DravidorFormat, ClangFormat }

  public struct FormattingEngineSettingsSnapshot
  {
    public CppCodeFormattingEngine DefaultFormattingEngine;
    public bool CheckForClangFormatFiles;
    public bool SynchronizeVSSettings;
  }
}
