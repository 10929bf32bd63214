using System;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDBProjectHelpers;

/// <summary>
/// The build subsystem of a project that the user's own commands build (CustomBuildSubsystemPlugin):
/// the IDE runs those commands, so VisualGDB knows only the toolchain, not the build directory or
/// the program it makes (the user selects the executable to debug).
/// </summary>
internal class CustomBuildSubsystem : BuildSubsystemBase
{
	readonly ProjectContext4 _Context;
	readonly BasicCustomBuildSubsystemSettings _Settings;
	readonly ISubsystem _ProjectSubsystem;

	public CustomBuildSubsystem(ProjectContext4 context, BasicCustomBuildSubsystemSettings settings, ISubsystem projectSubsystem)
	{
		_Context = context;
		_Settings = settings;
		_ProjectSubsystem = projectSubsystem;
	}

	public ToolchainKey ToolchainKey => _Settings.ToolchainID;

	/// <summary>
	/// The user's commands decide where the program goes, so there is no path to give.
	/// </summary>
	public string GetBuildOutputPath(ISubsystem subsystem, BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo) => null;

	public void ResolveDebugTarget(BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo, ref string outputPath, out bool retry)
	{
		retry = false;
	}

	/// <summary>
	/// The user's commands build the project, not VisualGDB.
	/// </summary>
	public bool SupportsBuild => false;

	public IBuildSubsystemSupport CreateBuildSteps(PathSegments context) => throw new NotSupportedException("A custom-build project is built by its own commands in the IDE, not by VisualGDB");

	/// <summary>
	/// The build settings of the configuration: only the toolchain and the test framework, since the
	/// user's commands do the rest.
	/// </summary>
	public BuildSettingsProvider CreateRunner(PathSegments context, ITemplateProvider projectSubsystem, object settings) => new CustomProjectBuildSubsystem(_Settings);

	/// <summary>
	/// The build directory is the user's own, so no directory is registered.
	/// </summary>
	public void RegisterBuildDirectories(BuildDirectoryRegistry registry)
	{
	}

	public void AddBuildSteps(BuildStepInfo steps, PathSegments project) { }

	/// <summary>
	/// A custom build has no build settings of VisualGDB to edit, so it adds no property page.
	/// </summary>
	public void Process(PropertyPageList pages)
	{
	}

	public void Dispose()
	{
	}
}
