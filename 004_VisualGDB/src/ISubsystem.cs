using System;
using System.Collections.Generic;
using BSPEngine;
using ZalmeZa.Commands;

/// <summary>
/// The project subsystem of a loaded project (Linux, Windows, embedded, ...), made by its
/// IProjectSubsystem from the project settings: where the project's sources are and which hosts
/// build and run it. The build subsystems (BuildSubsystemBase) work through it.
/// </summary>
internal interface ISubsystem : INodeProcessor, IDisposable
{
	/// <summary>
	/// The main source directory as an expression over the project's variables, such as
	/// "$(ProjectDir)" or "$(ProjectDir)\src"; the build subsystems resolve their files against it.
	/// </summary>
	string MainSourceDirectoryExpression { get; }

	/// <summary>
	/// The kind of system that the project's programs run on, as the kind of toolchain that builds
	/// them (Windows, Linux, Embedded).
	/// </summary>
	ToolchainType TargetPlatform { get; }

	/// <summary>
	/// The host that builds the project; null when it is built on this machine.
	/// </summary>
	RemoteHostSettings RemoteHostSettings { get; }

	/// <summary>
	/// The host that runs the project when it is not the build host; null when the build host
	/// runs it.
	/// </summary>
	RemoteHostSettings SecondaryRemoteHostSettings { get; }

	/// <summary>
	/// Called when a configuration of the project is loaded (ProjectConfiguration), with the
	/// project's test framework (null for none) and its source directory mapping.
	/// </summary>
	void OnPrepare(TestFrameworkSettings testFramework, VisualGDBProjectHelpers.SourceDirMapping sourceDirMapping);

	/// <summary>
	/// The project subsystem of one project configuration (ProjectConfiguration.BuildSubsystem);
	/// settings are the pending project settings, or null. Null when the subsystem has none.
	/// </summary>
	ITemplateProvider CreateProjectInstance(PathSegments context, object settings);

	/// <summary>
	/// Sets up the toolchain selection of a configuration for the toolchain it builds with.
	/// </summary>
	void ConfigureToolchainTarget(PathSegments context, ProjectConfiguration.ToolchainSelectionHolder holder, ToolchainKey key, LoadedToolchain toolchain);

	/// <summary>
	/// The launch configurations of the project (ProjectConfiguration.GetLaunchConfigurations); null for none.
	/// </summary>
	IEnumerable<LaunchConfiguration> GetEmptyItems(PathSegments context);

	/// <summary>
	/// The targets of the project (ProjectConfiguration.GetProjectTargets); null for none.
	/// </summary>
	IEnumerable<ProjectTarget2> GetEmptyDescriptors(PathSegments context);
}
