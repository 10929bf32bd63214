using System;
using BSPEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDBProjectHelpers;

/// <summary>
/// The build subsystem of a loaded project (make, CMake, QMake, ...), made by its plug-in
/// (IPathResolver2) for the project subsystem: the toolchain it builds with and where the built
/// program is.
/// </summary>
internal interface BuildSubsystemBase : INodeProcessor, IDisposable
{
	/// <summary>
	/// The toolchain that the build settings name.
	/// </summary>
	ToolchainKey ToolchainKey { get; }

	/// <summary>
	/// The path of the built program (the one that is debugged), with the project's variables
	/// left for the caller to expand; null or empty when the build subsystem does not know it.
	/// </summary>
	string GetBuildOutputPath(ISubsystem subsystem, BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo);

	/// <summary>
	/// Lets the build subsystem supply the program to debug when GetBuildOutputPath gives none
	/// (outputPath holds the one chosen so far); retry asks the caller to look again.
	/// </summary>
	void ResolveDebugTarget(BuildEnvironment environment, SourceDirMapping mapping, IDELevelProjectInfoForBuilding ideInfo, ref string outputPath, out bool retry);

	/// <summary>
	/// What builds and cleans the project in the given context.
	/// </summary>
	IBuildSubsystemSupport CreateBuildSteps(PathSegments context);

	/// <summary>
	/// The build subsystem of one project configuration, made for its project subsystem
	/// (ProjectConfiguration.DebugSubsystem); settings are the pending build settings, or null.
	/// </summary>
	BuildSettingsProvider CreateRunner(PathSegments context, ITemplateProvider projectSubsystem, object settings);

	/// <summary>
	/// Adds the directories that paths of the registry's category are relative to.
	/// </summary>
	void RegisterBuildDirectories(BuildDirectoryRegistry registry);

	/// <summary>
	/// Called before a build of the project runs: adds the steps that run before it and the
	/// parsers of its output (CMake's configure run and messages).
	/// </summary>
	void AddBuildSteps(BuildStepInfo steps, PathSegments project);

	/// <summary>
	/// Whether VisualGDB builds the project itself (false where the IDE runs the user's own
	/// commands); the project properties then show the build subsystem's settings pages.
	/// </summary>
	bool SupportsBuild { get; }
}
