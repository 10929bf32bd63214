using BSPEngine;
using static BSPEngine.ImportedExternalProject;
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Backend;
using VisualGDB.Wizard.Windows;

/// <summary>
/// Contains helpers used to match imported project options to toolchain options
/// </summary>
public static class BuildSettingsConverter
{
    /// <summary>
    /// Looked up on every access, so each conversion reads the current known-standards table.
    /// </summary>
    static CLanguageStandard[] CStandards => KnownDataFiles.LanguageStandards.Value;

    /// <summary>
    /// Converts imported project settings to a list of MSBuild properties
    /// </summary>
    /// <returns></returns>
    public static MSBuildPropertyList ToCompilerSettings(this InvariantProjectBuildSettings c, Dictionary<string, string> variables, string projectBasePath)
    {
        //It is important to keep the relative paths between project root and toolchain root so many settings are processed separately
        if (c == null)
            return new MSBuildPropertyList();

        // Include and library directories are made relative to the project base path, while macros
        // only get variables expanded. Unmatched C or C++ standards give a null property, e.g.
        // "gnu99" matches only an entry whose option is "-std=gnu99".
        return new MSBuildPropertyList
        {
            IncludeDirectories = c.IncludeDirectories?.Select(p => NativePath.GetRelativePath2(projectBasePath, p, false)).ToArray(),
            PreprocessorMacros = c.PreprocessorMacros.Select(m => VariableHelper.ExpandVariables(m, variables, null)).ToArray(),
            LibraryDirectories = c.LibraryDirectories?.Select(p => NativePath.GetRelativePath2(projectBasePath, p, false)).ToArray(),
            LibraryNames = c.LibraryNames,
            AdditionalLinkerInputs = c.AdditionalLinkerInputs,
            LinkerScript = c.LinkerScript,
            GeneratePreprocessorOutput = c.GeneratePreprocessorOutput,
            ExtraCFLAGS = string.Join(" ", c.ExtraCFLAGS.EnsureNotNull().ToArray()),
            ExtraLDFLAGS = string.Join(" ", c.ExtraLDFLAGS.EnsureNotNull().ToArray()),
            CStandard = CStandards.FirstOrDefault(s => s.CompilerOption == "-std=" + c.CStandard)?.MSBuildOption,
            CXXStandard = CStandards.FirstOrDefault(s => s.CompilerOption == "-std=" + c.CXXStandard)?.MSBuildOption,
        };
    }
}
