using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CppProjectEngine.Interfaces;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;
using VisualGDB.Interfaces.Plugins;
using CodeSenseProfile = GalleRio.CppEngine.CodeSenseProfile;

/// <summary>
/// Code-sense profiles of MSBuild configurations that have no make configuration's IntelliSense
/// settings (ProjectConfiguration.BuildCodeSenseProfile reads those): the include directories and
/// preprocessor definitions of the configuration's compiler rule, expanded by the configuration,
/// with the clang target that the definitions select (ClangTargetFlags). CodeSenseProfileProvider
/// adds its marker define and the project's CFLAGS/CXXFLAGS on top.
/// </summary>
internal static class VCConfigurationCodeSense
{
	/// <summary>
	/// A VisualGDB-platform MSBuild configuration: its Gcc rule (MSBuildSubsystem.ReadToolFlags), then
	/// the flags that the project's debug subsystem builds with by default, as for a make
	/// configuration.
	/// </summary>
	public static CodeSenseProfile ForVisualGDBPlatform(IProjectDescriptor configuration, ProjectConfiguration context, ICppLanguageService languageService)
	{
		var toolFlags = MSBuildSubsystem.ReadToolFlags(configuration.Configuration);
		var profile = FromFlags(configuration.Target.ProjectFilePath, configuration.Configuration, toolFlags.IncludeDirectories, toolFlags.PreprocessorMacros);
		profile.ProviderSpecificTag = context.ProjectSettings.SavedFileName;
		try
		{
			var state = context.DebugSubsystem?.GetDefaultBuildState();
			if (state?.CFLAGS != null)
				profile.DefaultCFLAGS = new CompilerFlagChunkForCodeSense(state.Value.CFLAGS.Split(' '), profile.DefaultCFLAGS);
			if (state?.CXXFLAGS != null)
				profile.DefaultCXXFLAGS = new CompilerFlagChunkForCodeSense(state.Value.CXXFLAGS.Split(' '), profile.DefaultCXXFLAGS);
		}
		catch (Exception ex)
		{
			languageService?.ReportLogLine(true, "Failed to compute the default build flags of " + configuration.Config.NameIncludingPlatform + ": " + ex.Message);
		}
		return profile;
	}

	/// <summary>
	/// A configuration of the IDE's own Android platform (clang): the IDE's compiler tool (the CL rule).
	/// </summary>
	public static CodeSenseProfile ForAndroidPlatform(string projectPath, IVCConfiguration configuration) => FromCompilerRule(projectPath, configuration);

	/// <summary>
	/// An Android application configuration of another platform: the same IDE compiler rule (CL).
	/// </summary>
	public static CodeSenseProfile ForAndroidApplication(string projectPath, IVCConfiguration configuration) => FromCompilerRule(projectPath, configuration);

	/// <summary>
	/// An MSBuild configuration's compiler tool gives the two lists (IMSBuildConfiguration); other
	/// configurations are read through the rule's properties.
	/// </summary>
	static CodeSenseProfile FromCompilerRule(string projectPath, IVCConfiguration configuration)
	{
		if (configuration == null)
			return null;
		var msbuild = configuration as IMSBuildConfiguration;
		return FromFlags(projectPath, configuration,
			SplitList(msbuild != null ? msbuild.IncludeDirectories : configuration.GetCustomPropertyValue("CL", "AdditionalIncludeDirectories", false)),
			SplitList(msbuild != null ? msbuild.PreprocessorMacros : configuration.GetCustomPropertyValue("CL", "PreprocessorDefinitions", false)));
	}

	static string[] SplitList(string value) => (value ?? "").Split(';').Select(s => s.Trim()).Where(s => s != "" && !s.StartsWith("%(")).ToArray();

	static CodeSenseProfile FromFlags(string projectPath, IVCConfiguration configuration, string[] includeDirectories, string[] macros)
	{
		string projectDir = Path.GetDirectoryName(projectPath);
		var definitions = (macros ?? new string[0]).Select(m => CodeModelEntry.PreprocessorMacro.FromAEqualsBForm(configuration.ExpandMacros(m), false)).Where(m => m != null).ToList();
		var flags = ClangTargetFlags.BuildTargetFlags(AppHost.CacheRoot, definitions);
		foreach (var dir in includeDirectories ?? new string[0])
		{
			string expanded = configuration.ExpandMacros(dir);
			if (string.IsNullOrEmpty(expanded))
				continue;
			flags.Add("-I" + (Path.IsPathRooted(expanded) ? expanded : Path.GetFullPath(Path.Combine(projectDir, expanded))));
		}
		foreach (var definition in definitions)
			flags.Add("-D" + definition.Key + (string.IsNullOrEmpty(definition.Value) ? "" : "=" + definition.Value));

		var chunk = new CompilerFlagChunkForCodeSense(flags);
		return new CodeSenseProfile
		{
			ProjectPath = projectPath,
			ConfigurationAndPlatform = configuration.NameIncludingPlatform,
			DefaultCFLAGS = chunk,
			DefaultCXXFLAGS = chunk,
			Timestamp = DateTime.Now,
		};
	}
}
