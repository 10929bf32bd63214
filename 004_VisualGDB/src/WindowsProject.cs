using System;
using VisualGDB.Backend.Subsystems.Project;
using ZalmeZa.Commands;

/// <summary>
/// The subsystem of a project built and run on this Windows machine (WindowsSubsystemFactory): no
/// remote hosts, and the sources in the project directory.
/// </summary>
internal class WindowsProject : ISubsystem
{
	public WindowsProject(ProjectContext4 context, VisualGDB.Backend.Subsystems.ProjectSubsystemSettingsBase settings)
	{
	}

	public string MainSourceDirectoryExpression => "$(ProjectDir)";

	public RemoteHostSettings RemoteHostSettings => null;

	public RemoteHostSettings SecondaryRemoteHostSettings => null;

	/// <summary>
	/// Nothing to prepare: the sources stay where they are.
	/// </summary>
	public void OnPrepare(TestFrameworkSettings testFramework, VisualGDBProjectHelpers.SourceDirMapping sourceDirMapping)
	{
	}

	public void Dispose()
	{
	}
}
