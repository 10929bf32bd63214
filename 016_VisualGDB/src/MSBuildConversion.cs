using System;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDB.Interfaces.Plugins;
using ZalmeZa.Commands;

/// <summary>
/// Converts a project that VisualGDB builds with its own settings (a make configuration per
/// settings file) into a VisualGDB MSBuild project: each configuration with a settings file gets
/// a configuration of the "VisualGDB" platform (the IDE makes it), with the make configuration's
/// include directories and macros, the toolchain and build host of its settings
/// (MSBuildSubsystem.ApplyConfigurationSettings), and its settings saved to build with MSBuild
/// (where the new configuration's settings file is the old one's, the old one now shares it).
/// </summary>
static class MSBuildConversion
{
	public const string PlatformName = "VisualGDB";

	public static void ConvertProjectFolder(IProjectInfo project)
	{
		var dteProject = (EnvDTE.Project)project.NativeProject;
		IVCProject vcProject = VcProjectFactory.WrapProject(dteProject.DTE.Solution, dteProject) ?? throw new Exception("Cannot create a project wrapper for the current VS version");
		var target = new BuildTarget3(project.FullName, vcProject);

		// One source configuration per configuration name: the first platform that has settings.
		var sources = (project.Configurations ?? new ConfigurationBase[0])
			.Where(c => c.Store.Platform != PlatformName && project.GetSettingsFileInfo(c).SettingsFileExists)
			.GroupBy(c => c.Store.Name).Select(g => g.First()).ToArray();
		if (sources.Length == 0)
			throw new Exception(project.Name2 + " has no configurations with VisualGDB settings to convert");

		var converted = vcProject.AddNewPlatformAndEnsureConfigurations(PlatformName, sources.Select(c => c.Store.Name).ToArray());
		for (int i = 0; i < sources.Length; i++)
		{
			var msbuildConfiguration = converted[i];
			if (msbuildConfiguration == null)
				continue;

			var source = sources[i];
			var settings = VisualGDBProjectSettings2.Load(project.GetSettingsFileInfo(source));
			msbuildConfiguration.SetBasicSettings(source.Store.Name.IndexOf("Debug", StringComparison.OrdinalIgnoreCase) >= 0);
			if (source.Configuration is IMakeConfiguration make)
			{
				msbuildConfiguration.IncludeDirectories = make.IncludePaths;
				msbuildConfiguration.PreprocessorMacros = make.PreprocessorDefinitions;
			}

			using (var context = new ProjectConfiguration(settings, null, DebugInfoBuilder.GetPropertyEditingInfo(target), false, null, ContextFlags.Default, null))
			{
				if (context.Toolchain?.Identity is ManagedToolchain toolchain)
					MSBuildSubsystem.ApplyConfigurationSettings(target, msbuildConfiguration, toolchain, context.BuildRunner ?? CommandRunner2.CreateLocal(), context.BuildHost, context.BuildEnv);
			}

			settings.Build = new MSBuildSubsystemSettings { ProjectFile = project.FullName };
			settings.SaveAsOrThrow(target.GetSettingsFileInfo(msbuildConfiguration.NameIncludingPlatform).SettingsFile, true);
		}

		target.Save();
	}
}
