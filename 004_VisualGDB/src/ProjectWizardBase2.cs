using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using VisualGDB;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// The base of the classic project wizards that the IDE runs for a new VC project (the Windows,
/// Android and classic embedded ones): the wizard shows its pages, has the solution create the
/// project (IProjectWizard2.CreateProject) and then turns the project's Debug and Release
/// configurations into Makefile configurations that build through the command-line runner
/// (SetupProject) or into MSBuild configurations (SetupMSBuild), with one settings file each.
/// </summary>
public abstract partial class ProjectWizardBase2 : WizardRunnerBase
{
	/// <summary>
	/// The flags that a Debug configuration adds to the toolchain's own: debug information and no
	/// optimization.
	/// </summary>
	public static ToolFlags DebugFlags => new ToolFlags { COMMONFLAGS = "-ggdb -O0", PreprocessorMacros = new[] { "DEBUG=1" } };

	/// <summary>
	/// The flags that a Release configuration adds to the toolchain's own: debug information kept,
	/// optimized code.
	/// </summary>
	public static ToolFlags ReleaseFlags => new ToolFlags { COMMONFLAGS = "-ggdb -O3", PreprocessorMacros = new[] { "NDEBUG=1", "RELEASE=1" } };

	/// <summary>
	/// The command-line runner that a Makefile configuration calls to build, rebuild or clean the
	/// project (the program of part 009, beside the package).
	/// </summary>
	const string CommandLineRunner = "$(VISUALGDB_DIR)\\Launcher.exe";

	/// <summary>
	/// Runs the wizard and creates the project in projectDirectory; returns the created project
	/// (null when the wizard opened a project of its own kind instead) or throws
	/// OperationCanceledException when the user cancelled.
	/// </summary>
	public abstract override IVCProject DoRunWizardOrThrowException(IProjectWizard2 solution, string projectDirectory, string projectName);

	/// <summary>
	/// Called after the settings file of a configuration was written, before its IntelliSense
	/// settings are applied.
	/// </summary>
	protected virtual void OnSettingsFileCreated(BuildTarget3 project, IProjectEditContext edit, IVCConfiguration configuration, VisualGDBProjectSettings2 settings)
	{
	}

	/// <summary>
	/// A configuration made from a project template that builds with its own commands (a custom
	/// build template) gets the template's custom build settings in place of the generated ones.
	/// </summary>
	protected static void ConfigureFileTransformations(VisualGDBProjectSettings2 settings, VisualGDB.Backend.UserProjectTemplate.UserProjectTemplate template)
	{
		if (template.BuildSettings is VisualGDB.Backend.UserProjectTemplate.CustomBuildSettingsTemplate custom && custom.OptionalCustomBuildSettings != null)
			settings.Build = custom.OptionalCustomBuildSettings;
	}

	/// <summary>
	/// Writes the sample source file of a new project that has no sample (the main file of an
	/// empty executable or library) to targetPath; the sample files ship beside the core, in its
	/// Samples folder.
	/// </summary>
	protected static void ExtractSampleFile(string sampleName, string targetPath)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
		File.Copy(new ResourcePath(new[] { "Samples", sampleName }).FullPath, targetPath, true);
	}

	/// <summary>
	/// Names the settings file of the configuration (&lt;name&gt;-&lt;configuration&gt;.vgdbsettings in
	/// projectDirectory, as the command-line runner looks it up), saves the settings there and
	/// points the configuration's build, rebuild and clean commands at the command-line runner.
	/// settings.ConfigurationName must be set.
	/// </summary>
	public static void ApplyCommonSettings(IMakeConfiguration configuration, VisualGDBProjectSettings2 settings, string projectDirectory, string projectName)
	{
		string configurationName = settings.ConfigurationName ?? configuration.Name.Split('|')[0];
		Directory.CreateDirectory(projectDirectory);
		settings.SaveAsOrThrow(Path.Combine(projectDirectory, projectName + "-" + configurationName + ".vgdbsettings"), true);

		string arguments = " \"$(ProjectPath)\" \"/solution:$(SolutionPath)\" \"/config:$(Configuration)\" \"/platform:$(Platform)\"";
		configuration.BuildCommand = "\"" + CommandLineRunner + "\" /build" + arguments;
		configuration.RebuildCommandLine = "\"" + CommandLineRunner + "\" /rebuild" + arguments;
		configuration.CleanCommand = "\"" + CommandLineRunner + "\" /clean" + arguments;
	}

	/// <summary>
	/// The Debug and Release configurations of the new project (the first of each name, platform
	/// ignored); a configuration of any other name is left as the solution created it.
	/// </summary>
	static IEnumerable<KeyValuePair<IVCConfiguration, bool>> GetDebugAndReleaseConfigurations(BuildTarget3 project)
	{
		var configurations = project.VCProject?.Configurations ?? new IVCConfiguration[0];
		foreach (var isDebug in new[] { true, false })
		{
			string name = isDebug ? "debug" : "release";
			var cfg = configurations.FirstOrDefault(c => c.Name.Split('|')[0].ToLower() == name);
			if (cfg != null)
				yield return new KeyValuePair<IVCConfiguration, bool>(cfg, isDebug);
		}
	}

	/// <summary>
	/// Makes the Debug and Release configurations Makefile configurations: for each one the
	/// settings come from createSettings (given the configuration, whether it is the Debug one
	/// and its IntelliSense settings, which start from intelliSenseSetup's directories, forced
	/// includes and macros), are saved by ApplyCommonSettings, and the include directories that
	/// the toolchain reports are written into the configuration.
	/// </summary>
	internal void SetupProject(BuildTarget3 project, IProjectEditContext edit, Func<IMakeConfiguration, bool, IConfigurationContext, VisualGDBProjectSettings2> createSettings, string projectDirectory, string projectName, IConfigurationContext intelliSenseSetup)
	{
		foreach (var pair in GetDebugAndReleaseConfigurations(project).ToArray())
		{
			var configuration = pair.Key.ConvertToMakefileConfiguration();
			var configurationContext = new IConfigurationContext();
			if (intelliSenseSetup != null)
			{
				configurationContext.IncludeDirs.AddRange(intelliSenseSetup.IncludeDirs);
				configurationContext.ForcedIncludes.AddRange(intelliSenseSetup.ForcedIncludes);
				configurationContext.Macros.AddRange(intelliSenseSetup.Macros);
				configurationContext.DetectedSpecs = intelliSenseSetup.DetectedSpecs;
			}

			var settings = createSettings(configuration, pair.Value, configurationContext);
			settings.ConfigurationName = configuration.Name.Split('|')[0];
			ApplyCommonSettings(configuration, settings, projectDirectory, projectName);
			OnSettingsFileCreated(project, edit, configuration, settings);

			// A toolchain that cannot report its include directories leaves the configuration
			// with the directories set up above; the project is still created.
			try
			{
				using (var projectConfiguration = new ProjectConfiguration(settings, null, DebugInfoBuilder.GetPropertyEditingInfo(project, false), false, null, ContextFlags.Default, null))
					projectConfiguration.ApplyIncludeSettings(configurationContext, out _);
			}
			catch (Exception ex)
			{
				Dialogs2.ReportException(ex);
			}
			configurationContext.ApplyTo(project, configuration);

			configuration.DisableDefaultIncludeDirs();
			configuration.MainExecutable = "$(ProjectDir)" + Path.GetFileName(settings.SavedFileName);
		}
	}

	/// <summary>
	/// Keeps the Debug and Release configurations MSBuild configurations: each gets the toolchain
	/// (and, with updateRemoteBuild, the remote build settings) through options.Updater, then the
	/// output kind, the template's properties, the language standards, include directories and
	/// macros of options, then its settings file from createSettings (null: none). The
	/// project file is saved afterwards; the solution is told to reload it when the updater
	/// changed solution-specific settings. extraEntries are entries a wizard would add beyond the
	/// two configurations; the wizards pass none and none is added.
	/// </summary>
	internal void SetupMSBuild(BuildTarget3 project, IProjectEditContext edit, Func<IVCConfiguration, bool, VisualGDBProjectSettings2> createSettings, IProjectWizard2 solution, BuildConfigurationOptions options, bool updateRemoteBuild, ProjectEntry[] extraEntries)
	{
		bool resetSolutionSpecificFiles = false;
		foreach (var pair in GetDebugAndReleaseConfigurations(project).ToArray())
		{
			var configuration = pair.Key.ConvertToMSBuildConfiguration();
			configuration.SetBasicSettings(pair.Value);
			if (options.Updater != null)
			{
				options.Updater.UpdateConfiguration(project, configuration, ref resetSolutionSpecificFiles);
				if (updateRemoteBuild)
					options.Updater.UpdateRemoteBuild(project, configuration);
			}
			if (!string.IsNullOrEmpty(options.ConfigurationType))
				configuration.SetCustomPropertyValue("ConfigurationGeneral", "ConfigurationType", options.ConfigurationType);
			options.TemplateSettings?.Apply(configuration);
			if (options.LanguageStandard != null)
				configuration.SetCustomPropertyValue("Gcc", "CLanguageStandard", options.LanguageStandard);
			if (options.CPPLanguageStandard != null)
				configuration.SetCustomPropertyValue("Gcc", "CPPLanguageStandard", options.CPPLanguageStandard);
			if (options.IncludeDirectories != null)
				configuration.SetCustomPropertyValue("Gcc", "AdditionalIncludeDirectories", string.Join(";", options.IncludeDirectories.Concat(new[] { "%(ClCompile.AdditionalIncludeDirectories)" })));
			if (options.PreprocessorMacros != null)
				configuration.SetCustomPropertyValue("Gcc", "PreprocessorDefinitions", string.Join(";", options.PreprocessorMacros.Concat(new[] { "%(ClCompile.PreprocessorDefinitions)" })));

			var settings = createSettings(configuration, pair.Value);
			if (settings == null)
				continue;
			settings.ConfigurationName = configuration.Name.Split('|')[0];
			settings.SaveAsOrThrow(project.GetSettingsFileInfo(configuration.NameIncludingPlatform).SettingsFile, true);
			OnSettingsFileCreated(project, edit, configuration, settings);
		}

		project.Save();
		if (resetSolutionSpecificFiles)
			solution.Initialize(null);
	}
}
