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
