using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// Turns a project that an importer read from another tool's project file into what an embedded
/// project keeps of it (ImportedProjectProfile) and into the toolchain's flags.
/// </summary>
public static class ImportedProjectConverter
{
	/// <summary>
	/// The profile of the imported project with its paths relative to the project directory; the
	/// original project file is its dependency, with the write time it has now, so that a later
	/// change of it is seen at project load.
	/// </summary>
	public static ImportedProjectProfile CreateProfile(string projectDirectory, ImportedExternalProject project)
	{
		var profile = new ImportedProjectProfile
		{
			ImporterID = project.ImporterID,
			ImporterSettings = project.ImporterSettings,
			RootDirectory = project.RootDirectory?.ToSnapshot(projectDirectory),
			Configurations = project.Configurations,
		};

		if (project.OriginalProjectFile != null)
		{
			profile.RelativeProjectPath = NativePath.GetRelativePath2(projectDirectory, project.OriginalProjectFile, false);
			if (File.Exists(project.OriginalProjectFile))
				profile.AllDependencies = new[] { new ImportedProjectProfile.Dependency { RelativePath = profile.RelativeProjectPath, Timestamp = File.GetLastWriteTime(project.OriginalProjectFile).ToFileTimeUtc() } };
		}

		return profile;
	}

	/// <summary>
	/// The imported build settings as toolchain flags: variables expanded in the macros and paths,
	/// the paths relative to the project directory with makePathsRelative, the language standards
	/// as -std= flags.
	/// </summary>
	public static ToolFlags GetToolFlags(ImportedExternalProject.InvariantProjectBuildSettings settings, Dictionary<string, string> variables, string projectDirectory, bool makePathsRelative)
	{
		string[] ConvertPaths(string[] paths) => paths?.Select(p => VariableHelper.ExpandVariables(p, variables)).Select(p => makePathsRelative ? NativePath.GetRelativePath2(projectDirectory, p, false) : p).ToArray();

		string cflags = string.Join(" ", settings.ExtraCFLAGS.EnsureNotNull());
		string cxxflags = cflags;
		if (!string.IsNullOrEmpty(settings.CStandard))
			cflags = LoadedBSP.Combine(cflags, "-std=" + settings.CStandard);
		if (!string.IsNullOrEmpty(settings.CXXStandard))
			cxxflags = LoadedBSP.Combine(cxxflags, "-std=" + settings.CXXStandard);

		return new ToolFlags
		{
			IncludeDirectories = ConvertPaths(settings.IncludeDirectories),
			PreprocessorMacros = settings.PreprocessorMacros?.Select(m => VariableHelper.ExpandVariables(m, variables)).ToArray(),
			AdditionalLibraryDirectories = ConvertPaths(settings.LibraryDirectories),
			AdditionalLibraries = settings.LibraryNames,
			AdditionalLinkerInputs = ConvertPaths(settings.AdditionalLinkerInputs),
			LinkerScript = settings.LinkerScript == null ? null : ConvertPaths(new[] { settings.LinkerScript })[0],
			CFLAGS = cflags,
			CXXFLAGS = cxxflags,
			LDFLAGS = string.Join(" ", settings.ExtraLDFLAGS.EnsureNotNull()),
		};
	}
}
