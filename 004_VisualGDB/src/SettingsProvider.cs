using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDBExtensibility;
using BSPEngine;
using VisualGDBProjectHelpers;
using ZalmeZa.Commands;
using GardaTec.Terminal;

/// <summary>
/// The build subsystem of an ESP-IDF project that is built with make (ESPIDFBuildSubsystemSettings;
/// made by EspIdfBuildSubsystemPlugin for the ESP-IDF project subsystem, CheckoutLocator): the
/// project's Makefile is run by make in the shell of the project's ESP-IDF toolchain, with the
/// checkout of the settings as IDF_PATH and the build directory and sdkconfig file of the
/// configuration (ESPIDFBuildSubsystemSettingsExtension).
/// </summary>
internal class SettingsProvider : BuildSubsystemBase, TerminalArtifactProvider
{
	const string DefaultOutputSubdirectory = "build";
	const string DefaultSdkConfigFile = "sdkconfig";

	readonly ProjectContext4 _Context;
	readonly ESPIDFBuildSubsystemSettings _Settings;
	readonly CheckoutLocator _Locator;

	public SettingsProvider(ProjectContext4 context, ESPIDFBuildSubsystemSettings settings, CheckoutLocator locator)
	{
		_Context = context;
		_Settings = settings;
		_Locator = locator;
	}

	public ToolchainKey ToolchainKey => _Settings.ToolchainID;

	static ESPIDFBuildSubsystemSettingsExtension GetExtension(BuildSubsystemSettingsBase settings) => settings?.Extension as ESPIDFBuildSubsystemSettingsExtension;

	string OutputSubdirectory => GetExtension(_Settings)?.OutputSubdirectory ?? DefaultOutputSubdirectory;

	/// <summary>
	/// The ESP-IDF environment of a configuration of the project: the toolchain's shell, the
	/// checkout that the build settings name, and the configuration's sdkconfig file and build
	/// directory.
	/// </summary>
	public EspIdfToolchain CreateEnvironment(PathSegments project)
	{
		var settings = (project.Configuration.Build as ESPIDFBuildSubsystemSettings) ?? _Settings;
		var extension = GetExtension(settings);
		return _Locator.CreateEnvironment(project, settings.IDFCheckout, extension?.SDKConfigFile ?? DefaultSdkConfigFile, extension?.OutputSubdirectory ?? DefaultOutputSubdirectory, false, null);
	}

	/// <summary>
	/// The configurations of a new project: Debug and Release, each with its own build directory
	/// and sdkconfig file, named as EspIdfProject names those of an added configuration.
	/// </summary>
	public static List<VisualGDBConfiguration> CreateDefaultConfigurations()
	{
		var result = new List<VisualGDBConfiguration>();
		foreach (string name in new[] { "Debug", "Release" })
			result.Add(new VisualGDBConfiguration { Name = name, BuildSettingsExtension = new ESPIDFBuildSubsystemSettingsExtension { OutputSubdirectory = "build/" + name, SDKConfigFile = "sdkconfig-" + name.ToLower() } });
		return result;
	}

	/// <summary>
	/// The IDE's target path when it names one; else the ELF file that the ESP-IDF makefiles name
	/// after the PROJECT_NAME of the project's Makefile, in the build directory.
	/// </summary>
	public string GetBuildOutputPath(ISubsystem subsystem, BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo)
	{
		if (!string.IsNullOrEmpty(ideInfo?.TargetPath))
			return ideInfo.TargetPath;
		string makefile = Path.Combine(_Context.ProjectDirectory, "Makefile");
		string name = File.Exists(makefile) ? new Makefile(makefile, null).GetValue("PROJECT_NAME", 0, -1) : null;
		if (string.IsNullOrEmpty(name))
			return null;
		return "$(ProjectDir)/" + OutputSubdirectory + "/" + name + ".elf";
	}

	public void ResolveDebugTarget(BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo, ref string outputPath, out bool retry)
	{
		retry = false;
	}

	public bool SupportsBuild => true;

	public IBuildSubsystemSupport CreateBuildSteps(PathSegments context) => new MakeBuild(context, this);

	/// <summary>
	/// The configuration's build settings as the property pages edit them.
	/// </summary>
	public BuildSettingsProvider CreateRunner(PathSegments context, ITemplateProvider projectSubsystem, object settings) => new EspIdfEnvironmentSubsystem(context, this, _Locator, projectSubsystem);

	/// <summary>
	/// The project's smart terminal gets the environment of the ESP-IDF toolchain's shell.
	/// </summary>
	public void AddProjectArtifacts(PathSegments project, List<ProjectLevelSmartTerminalContext.IProjectLevelArtifact> artifacts) => CreateEnvironment(project).AddArtifacts(artifacts);

	public void RegisterBuildDirectories(BuildDirectoryRegistry registry)
	{
		registry.Add("$(ProjectDir)/" + OutputSubdirectory, false);
	}

	public void AddBuildSteps(BuildStepInfo steps, PathSegments project) { }

	public void Process(PropertyPageList pages)
	{
	}

	public void Dispose()
	{
	}

	/// <summary>
	/// make (all, or clean) in the project directory with the configuration's BUILD_DIR_BASE and
	/// SDKCONFIG; a rebuild cleans first. A build that succeeds records the project's files for the
	/// IDE's quick up-to-date check (EspIdfProject.IsUpToDate reads the record); a clean drops it.
	/// </summary>
	class MakeBuild : ProjectBuildBase2
	{
		readonly PathSegments _Context;
		readonly SettingsProvider _Provider;

		public MakeBuild(PathSegments context, SettingsProvider provider)
		{
			_Context = context;
			_Provider = provider;
		}

		bool RunMake(string target)
		{
			EspIdfToolchain toolchain = _Provider.CreateEnvironment(_Context);
			CommandLineAction command = toolchain.CreateShellCommand("make " + target + " " + toolchain.BuildMakeArguments()).ExpandVariables(_Context.BuildEnv, true);
			return _Context.RunCommandAndWait(command, BuildMessages2.Normal, CommandFlags.None, true);
		}

		public override bool BuildProject(bool rebuild, EventWaitHandle cancelEvent)
		{
			if (rebuild && !CleanProject(cancelEvent))
				return false;
			if (!RunMake("all"))
				return false;
			new EspIdfProject.ProjectStateTracker(_Context).RecordBuildState(_Provider.CreateEnvironment(_Context));
			return true;
		}

		public override bool CleanProject(EventWaitHandle cancelEvent)
		{
			new EspIdfProject.ProjectStateTracker(_Context).Discard();
			return RunMake("clean");
		}
	}
}
