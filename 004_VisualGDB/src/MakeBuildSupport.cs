using System;
using System.IO;
using System.Threading;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

/// <summary>
/// The build steps of a project built by its own Makefile (MakeBuildSubsystem.CreateBuildSteps):
/// make runs in the Makefile's directory with CONFIG set to the configuration, so that the
/// Makefile reads that configuration's flags file; cleaning runs the Makefile's "clean" target.
/// </summary>
internal class MakeBuildSupport : BuildActionBase, IBuildSubsystemSupport, IDisposable
{
	readonly MakeBuildSubsystemSettings _Settings;

	public MakeBuildSupport(PathSegments context, MakeBuildSubsystemSettings settings)
		: base(context)
	{
		_Settings = settings;
	}

	public bool Build(bool rebuild, EventWaitHandle cancelEvent)
	{
		return (!rebuild || Clean(cancelEvent)) && RunMake(null);
	}

	public bool Clean(EventWaitHandle cancelEvent)
	{
		return RunMake("clean");
	}

	/// <summary>
	/// The make command of the settings (or make from PATH) with the Makefile and the configuration;
	/// a working directory given in the settings is expanded, else it is the Makefile's directory.
	/// </summary>
	bool RunMake(string target)
	{
		string makefile = Path.Combine(currentEnvironment.ProjectDirectory, (_Settings.MakeFilePathRelativeToSourceDir ?? "Makefile").Replace('\\', '/'));
		CommandLineAction action = _Settings.MakeCommandTemplate?.Clone() ?? new CommandLineAction { Command = "make" };
		action.WorkingDirectory = action.WorkingDirectory == null ? Path.GetDirectoryName(makefile) : currentEnvironment.BuildEnv.ExpandVariables(action.WorkingDirectory);
		action.AppendArguments("-f \"" + Path.GetFileName(makefile) + "\"");
		if (!string.IsNullOrEmpty(_Settings.MakeConfigurationName))
			action.AppendArguments("CONFIG=" + _Settings.MakeConfigurationName);
		if (target != null)
			action.AppendArguments(target);
		return ProjectBuilder.RunTool(currentEnvironment, currentEnvironment.GetCommandRunner(action.RemoteHost, false), action);
	}

	/// <summary>
	/// The Makefile lists the project's sources, so they are brought up to date before a build, by
	/// the common updaters (the make build subsystem has none of its own).
	/// </summary>
	public bool ShouldUpdateSources => true;

	public IMakeFileUpdater CreateMakeFileUpdater(string makefile)
	{
		return null;
	}

	public void Dispose()
	{
	}
}
