using System;
using System.Threading;
using VisualGDBExtensibility;

/// <summary>
/// Builds and cleans a project for its build subsystem (BuildSubsystemBase.CreateBuildSteps).
/// </summary>
internal interface IBuildSubsystemSupport : IDisposable
{
	/// <summary>
	/// False when a step fails; the project's output says why. The build stops when cancelEvent
	/// is set.
	/// </summary>
	bool Build(bool rebuild, EventWaitHandle cancelEvent);

	bool Clean(EventWaitHandle cancelEvent);

	/// <summary>
	/// Whether the source list of the project's makefile is brought up to date before a build
	/// (through CreateMakeFileUpdater).
	/// </summary>
	bool ShouldUpdateSources { get; }

	/// <summary>
	/// The updater for the source list of the given makefile; null when the build subsystem has
	/// none of its own.
	/// </summary>
	IMakeFileUpdater CreateMakeFileUpdater(string makefile);
}
