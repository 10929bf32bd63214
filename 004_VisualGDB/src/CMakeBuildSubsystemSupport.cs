using System;
using System.Threading;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDBExtensibility;
using ZalmeZa.Commands;

/// <summary>
/// The build steps of a CMake project (EnvironmentService.CreateBuildSteps): CMake configures the
/// build directory when it has no cache yet (a configured one is cleaned first on a rebuild),
/// then the project's make command builds it there; cleaning runs the "clean" target of a configured directory (an
/// unconfigured one has nothing to clean). The commands of a Linux project run on its build
/// host.
/// </summary>
internal class CMakeBuildSubsystemSupport : BuildActionBase, IBuildSubsystemSupport
{
	readonly CMakeBuildSubsystemSettings _Settings;
	readonly EnvironmentService _Environment;
	readonly bool _IsLinuxProject;

	public CMakeBuildSubsystemSupport(PathSegments context, CMakeBuildSubsystemSettings settings, EnvironmentService environment, bool isLinuxProject)
		: base(context)
	{
		_Settings = settings;
		_Environment = environment;
		_IsLinuxProject = isLinuxProject;
	}

	public bool Build(bool rebuild, EventWaitHandle cancelEvent)
	{
		var configuration = _Environment.CreateCommandContext(currentEnvironment, ReportOptions.Summary);
		var configure = _Environment.CreateConfigureCommand(currentEnvironment, configuration, true);
		if (!IsConfigured(configure))
		{
			if (!Run(configure))
				return false;
		}
		else if (rebuild && !Clean(cancelEvent))
			return false;

		if (cancelEvent?.WaitOne(0) == true)
			return false;
		return Run(_Environment.CreateBuildCommand(currentEnvironment, configuration));
	}

	public bool Clean(EventWaitHandle cancelEvent)
	{
		var configuration = _Environment.CreateCommandContext(currentEnvironment, ReportOptions.None);
		if (!IsConfigured(_Environment.CreateConfigureCommand(currentEnvironment, configuration, true)))
			return true;
		var clean = _Environment.CreateBuildCommand(currentEnvironment, configuration);
		clean.AppendArguments("clean");
		return Run(clean);
	}

	bool IsConfigured(CommandLineAction configure)
	{
		return GetRunner(configure).FileExists(currentEnvironment.BuildEnv.ExpandVariables(configure.WorkingDirectory).TrimEnd('/', '\\') + "/CMakeCache.txt");
	}

	CommandRunner2 GetRunner(CommandLineAction action)
	{
		if (_IsLinuxProject && action.RemoteHost == null)
			action.RemoteHost = currentEnvironment.BuildHost;
		return currentEnvironment.GetCommandRunner(action.RemoteHost, false);
	}

	bool Run(CommandLineAction action) => ProjectBuilder.RunTool(currentEnvironment, GetRunner(action), action);

	/// <summary>
	/// The CMake scripts list the project's sources (the edit manager keeps them), so there is no
	/// makefile source list to bring up to date.
	/// </summary>
	public bool ShouldUpdateSources => false;

	public IMakeFileUpdater CreateMakeFileUpdater(string makefile)
	{
		return null;
	}

	public void Dispose()
	{
	}
}
