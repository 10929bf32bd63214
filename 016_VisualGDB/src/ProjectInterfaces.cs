/*
 * Declares contracts for project access: a project node that exposes VC files and batch updates,
 * events for projects and solutions loading and closing, a settings listener, and a factory that
 * turns DTE projects into IVCProject instances.
 */
using System;
using System.Collections.Generic;
using CppProjectEngine.Interfaces;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.VCProjectEngine;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using VisualGDB;
using CodeSenseProfile = GalleRio.CppEngine.CodeSenseProfile;
using PerProjectCodeSenseSettings = GalleRio.CppEngine.PerProjectCodeSenseSettings;

internal interface ProjectNodeBase : IProjectInfo
{
    IEnumerable<VCFile> Files { get; }

    VCProject VCProject { get; }

    /// <summary>
    /// The batch is returned as an IDisposable, so a using block ends it on dispose.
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
