using System;
using System.Collections.Generic;
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.VCProjectEngine;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using static Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry;
using VisualGDB;
using CodeSenseProfile = GalleRio.CppEngine.CodeSenseProfile;
using PerProjectCodeSenseSettings = GalleRio.CppEngine.PerProjectCodeSenseSettings;

internal interface ICompilerFlagsCodeSense : IDisposable
{
    void ApplyCompilerFlags(CompilerFlagChunkForCodeSense first, CompilerFlagChunkForCodeSense second);

    /// <summary>
    /// The project's code sense in the engine host.
    /// </summary>
    ProjectCodeSense Project { get; }

    /// <summary>
    /// A list of pairs, unlike a dictionary, can hold the same macro name more than once and keeps
    /// the given order.
    /// </summary>
    void UpdateDefines(List<KeyValuePair<string, CompilerFlagsForCodeSense>> defines);

    void SetFileFlag(string path, bool value);

    void ClearFileState(string path);

    void SetPrecompiledHeader(string path, bool enabled);

    void HookOpenFiles(List<string> files);

    List<string> GetIncludedFiles();

    bool ApplySettings(PerProjectCodeSenseSettings settings);

    string[] SourceFiles { get; }

    string ProjectPath { get; }

    bool IsVcppBased { get; }

    void RefreshProject();

    bool ContainsFile(string path);

    SourceTree[] ProjectItems { get; }
}
