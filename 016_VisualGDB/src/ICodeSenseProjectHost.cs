/*
 * Makes the compiler-flag code sense of a project's configuration under a code-sense profile.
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

internal interface ICodeSenseProjectHost
{
    /// <summary>
    /// The result is IDisposable, so the caller owns it and disposes it.
    /// </summary>
    ICompilerFlagsCodeSense CreateCompilerFlags(IProjectRef project, SourceFileSet configuration, CodeSenseProfile profile);
}
