using System;
using System.Collections.Generic;
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.VCProjectEngine;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using VisualGDB;
using CodeSenseProfile = GalleRio.CppEngine.CodeSenseProfile;
using PerProjectCodeSenseSettings = GalleRio.CppEngine.PerProjectCodeSenseSettings;

internal interface ProjectNodeBase : IProjectInfo, IProjectNode
{
    IEnumerable<VCFile> Files { get; }

    VCProject VCProject { get; }

    /// <summary>
    /// Disposing the returned object closes the batch; hold it in a using block so the batch closes
    /// even when an exception escapes.
    /// </summary>
    IDisposable BeginBatchUpdate();
}

public interface IProjectLoadMonitor
{
    event Action<IVsHierarchy, bool> ProjectLoaded;

    event Action<IVsHierarchy, bool> ProjectUnloaded;

    event Action SolutionOpened;

    event Action SolutionClosed;
}

public interface ProjectSettingsListener
{
    void ApplySettings(VisualGDBProjectSettings2 settings);
}

public interface IVCProjectFactory
{
    VisualGDB.Interfaces.Plugins.IVCProject CreateProject(EnvDTE.Solution solution, EnvDTE.Project project);
}

internal interface ICodeSenseProjectHost
{
    ICompilerFlagsCodeSense CreateCompilerFlags(CodeSenseProjectInfo project, CodeSenseConfiguration configuration, CodeSenseProfile profile);
}

internal interface ICompilerFlagsCodeSense : IDisposable
{
    void UpdateFlags(CompilerFlagChunkForCodeSense oldFlags, CompilerFlagChunkForCodeSense newFlags);

    /// <summary>
    /// A list of pairs, unlike a dictionary, can hold the same macro name more than once and keeps
    /// the given order.
    /// </summary>
    void SetMacros(List<KeyValuePair<string, PreprocessorMacro>> macros);

    void AddIncludeDirectory(string path, bool isSystem);

    void RemoveIncludeDirectory(string path);

    void AddForcedInclude(string path, bool prepend);

    void SetAdditionalFlags(List<string> flags);

    List<string> GetAdditionalFlags();

    bool ApplySettings(PerProjectCodeSenseSettings settings);

    string[] IncludeDirectories { get; }

    string Target { get; }

    bool IsValid { get; }

    void Reload();

    bool ContainsFile(string path);

    SourceTree[] SourceTrees { get; }
}

/// <summary>
/// All is -1, every bit set in an int, so All &amp; x equals x for any member, e.g. All &amp;
/// Header is 16; without [Flags] combinations print as numbers.
/// </summary>
public enum ProjectItemFlags
{
    All = -1,
    Visible = 1,
    Hidden = 2,
    ExcludedFromBuild = 4,
    Generated = 8,
    Header = 16,
    Source = 32,
    Linked = 64,
    ReadOnly = 128,
    Modified = 256,
    Expanded = 512,
    Selected = 1024,
}

/// <summary>
/// Unknown is zero, so default(ProjectItemKind) is Unknown.
/// </summary>
public enum ProjectItemKind
{
    Unknown = 0,
    File = 1,
    Folder = 2,
    Project = 3,
    Filter = 4,
    Reference = 5,
}
