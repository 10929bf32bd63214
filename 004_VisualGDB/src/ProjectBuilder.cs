using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDB.Backend.Subsystems.Build.QMake;
using VisualGDB.Builder;
using VisualGDBExtensibility;
using ZalmeZa.Building;
using ZalmeZa.Commands;

/// <summary>
/// Builds, rebuilds or cleans a project for the command-line program (VisualGdbBuildRunner): runs
/// the project's make or CMake through a command runner and reads their output through a build log
/// parser, which hands each line to the sink.
/// </summary>
internal class ProjectBuilder : IDisposable
{
	readonly VisualGDBProjectSettings2 _Settings;
	readonly ProjectLaunchInfo _LaunchInfo;
	readonly IFormattedBuildLogLineSink _Sink;
	readonly BuildMode _Mode;
	readonly ContextFlags _Flags;
	readonly ConnectionPool _Connections;
	/// <summary>
	/// Set when the builder opened its own connections (a build outside the IDE): they close with
	/// the builder.
	/// </summary>
	readonly ConnectionPool _OwnConnections;

	/// <summary>
	/// An inline build runs inside the IDE and shares its connections to remote hosts; any other
	/// build opens its own and closes them when it is disposed.
	/// </summary>
	public ProjectBuilder(VisualGDBProjectSettings2 settings, ProjectLaunchInfo launchInfo, IFormattedBuildLogLineSink sink, BuildMode mode, ContextFlags flags, bool inlineBuild)
	{
		_Settings = settings ?? throw new ArgumentNullException(nameof(settings));
		_LaunchInfo = launchInfo ?? new ProjectLaunchInfo { SettingsFile = settings.SavedFileName };
		_Sink = sink;
		_Mode = mode;
		_Flags = flags;
		if (inlineBuild && AppHost.ActionRunner != null)
			_Connections = AppHost.ActionRunner.Connections;
		else
			_Connections = _OwnConnections = new ConnectionPool(SshSettingsStore.Default);
	}

	public void Dispose()
	{
		_OwnConnections?.Dispose();
	}

	/// <summary>
	/// Builds (BuildOnly, MSBuild), cleans (CleanOnly, MSBuildClean) or cleans and builds
	/// (RebuildOnly) the project in the configuration the command line selected. The project
	/// settings hold no pre- or post-build steps, so PreBuild and PostBuild have nothing to run.
	/// Returns false when a tool fails; the log says why.
	/// </summary>
	public bool Build(BuildMode mode)
	{
		var logContext = new BuildLogContext(GetRequestType(mode), default(ChannelOptions2), Path.GetFileName(_LaunchInfo.SettingsFile ?? _Settings.SavedFileName), _LaunchInfo.ProjectFile ?? _Settings.SavedFileName, _Settings.Build?.BuildLogMode, _Settings.BuildMessageTemplateFile);
		string cancelEvent = _LaunchInfo.BuildSettings?.CancelEvent;
		using (var log = new BuildLogParser(_Sink, logContext, null, null) { StopEvent = cancelEvent == null ? null : System.Threading.EventWaitHandle.OpenExisting(cancelEvent) })
		using (var context = new PathSegments(_Settings, _Connections, log, PathSegments.ContextKind.Default, _Flags, GetDebuggingInfo(_LaunchInfo)))
		{
			bool clean = mode == BuildMode.CleanOnly || mode == BuildMode.MSBuildClean || mode == BuildMode.RebuildOnly;
			bool build = mode == BuildMode.BuildOnly || mode == BuildMode.MSBuild || mode == BuildMode.RebuildOnly;
			if (!clean && !build)
			{
				if (mode == BuildMode.PreBuild || mode == BuildMode.PostBuild)
					return true;
				throw new ArgumentException("Unsupported build mode: " + mode);
			}

			// The sources of a project built here are in its directory.
			if (context.BuildEnv.ExpandVariables("$(SourceDir)") == "$(SourceDir)")
				context.BuildEnv.SetVariableValue("SourceDir", context.ProjectDirectory);
			if (context.BuildEnv.ExpandVariables("$(BuildDir)") == "$(BuildDir)")
				context.BuildEnv.SetVariableValue("BuildDir", context.ProjectDirectory);

			if (!RunPreBuildSteps(context, log, build))
				return false;

			var buildSettings = context.Configuration.Build;
			if (buildSettings is QMakeBuildSubsystemSettings qmake)
				return RunQMake(context, qmake, clean, build);
			if (buildSettings is MakeBuildSubsystemSettings make)
				return RunMake(context, make, clean, build);
			if (buildSettings is CMakeBuildSubsystemSettings cmake)
				return RunCMake(context, cmake, clean, build);
			if (buildSettings is MSBuildSubsystemSettings msbuild)
				return RunMSBuild(context, msbuild, mode, clean);
			// Any other kind of project is built by the steps of its build subsystem, as in the IDE
			// (BuildSystemBase.WaitForCodeModelThenBuild).
			using (var steps = context.GetSubsystem<BuildSubsystemBase>(true).CreateBuildSteps(context))
				return (!clean || steps.Clean(context.StopEvent)) && (!build || steps.Build(false, context.StopEvent));
		}
	}

	/// <summary>
	/// Lets the project's build subsystem add to the build (BuildSubsystemBase.AddBuildSteps): its
	/// parsers go to the build log; before a build, its pre-build steps (a Ninja CMake project's
	/// configure run) run in their directories. False when one of them fails.
	/// </summary>
	internal static bool RunPreBuildSteps(PathSegments context, BuildLogParser log, bool build)
	{
		var steps = new BuildStepInfo(context);
		context.GetSubsystem<BuildSubsystemBase>(false)?.AddBuildSteps(steps, context);
		log?.AddParsers(steps.Parsers);
		foreach (var step in build ? steps.PreBuildSteps : new List<ConfigureBuildStep>())
		{
			var runner = context.GetCommandRunner(step.Command.RemoteHost, false);
			runner.TryCreateDirectory(step.Command.WorkingDirectory);
			if (!RunTool(context, runner, step.Command))
				return false;
		}
		return true;
	}

	/// <summary>
	/// MSBuild itself builds such a project (/build, /clean); when MSBuild runs the tool
	/// (/msbuild, /msbuild-clean), it hands over the makefile that it generated, which runs on the
	/// build machine in the project file's directory, or whose directory is removed there.
	/// </summary>
	bool RunMSBuild(PathSegments context, MSBuildSubsystemSettings settings, BuildMode mode, bool clean)
	{
		using (var subsystem = new MSBuildSubsystem2(context, settings))
		{
			string makefile = _LaunchInfo.BuildSettings?.GeneratedMakefile;
			if ((mode != BuildMode.MSBuild && mode != BuildMode.MSBuildClean) || string.IsNullOrEmpty(makefile))
				return (!clean || subsystem.Clean(context.StopEvent)) && (mode == BuildMode.CleanOnly || mode == BuildMode.MSBuildClean || subsystem.Build(false, context.StopEvent));
			string baseDirectory = _LaunchInfo.ProjectFile != null ? Path.GetDirectoryName(Path.GetFullPath(_LaunchInfo.ProjectFile)) : context.ProjectDirectory;
			if (mode == BuildMode.MSBuildClean)
				return subsystem.CleanRemoteDirectory(makefile, baseDirectory);
			return subsystem.RunRemoteMakefile(makefile, baseDirectory, _LaunchInfo.BuildSettings.RemoteBuildTool);
		}
	}

	static AdvancedBuildLogSinkRequestType GetRequestType(BuildMode mode)
	{
		switch (mode)
		{
			case BuildMode.CleanOnly:
			case BuildMode.MSBuildClean:
				return AdvancedBuildLogSinkRequestType.Clean;
			case BuildMode.RebuildOnly:
				return AdvancedBuildLogSinkRequestType.Rebuild;
			default:
				return AdvancedBuildLogSinkRequestType.Build;
		}
	}

	/// <summary>
	/// The make project's build steps (MakeBuildSupport) clean and build it.
	/// </summary>
	bool RunMake(PathSegments context, MakeBuildSubsystemSettings settings, bool clean, bool build)
	{
		using (var steps = new MakeBuildSupport(context, settings))
			return (!clean || steps.Clean(context.StopEvent)) && (!build || steps.Build(false, context.StopEvent));
	}

	/// <summary>
	/// The QMake project's build steps (QMakeBuildRunner): qmake, then make in the build directory,
	/// which is the project directory when none is set.
	/// </summary>
	bool RunQMake(PathSegments context, QMakeBuildSubsystemSettings settings, bool clean, bool build)
	{
		using (var subsystem = new QMakeBuildSubsystemBase(context, settings, null))
		using (var steps = subsystem.CreateBuildSteps(context))
			return (!clean || steps.Clean(context.StopEvent)) && (!build || steps.Build(false, context.StopEvent));
	}

	/// <summary>
	/// CMake configures the binary directory when it has no cache yet, then builds it with the
	/// project's make command or "cmake --build"; cleaning runs the "clean" target of a configured
	/// directory (an unconfigured one has nothing to clean).
	/// </summary>
	bool RunCMake(PathSegments context, CMakeBuildSubsystemSettings settings, bool clean, bool build)
	{
		string sourceDir = context.ProjectDirectory;
		if (!string.IsNullOrEmpty(settings.RelativeSourceDirectory))
			sourceDir = Path.GetFullPath(Path.Combine(sourceDir, settings.RelativeSourceDirectory.Replace('\\', '/')));
		string binaryDir = context.BuildEnv.ExpandVariables(settings.BinaryDirectory ?? "build/$(ConfigurationName)").Replace('\\', '/');
		binaryDir = Path.GetFullPath(Path.Combine(context.ProjectDirectory, binaryDir));

		CommandLineAction cmake = settings.CMakeCommand?.Clone() ?? new CommandLineAction { Command = "cmake" };
		if (string.IsNullOrEmpty(cmake.Command))
			cmake.Command = "cmake";
		CommandRunner2 runner = context.GetCommandRunner(cmake.RemoteHost, false);
		bool configured = runner.FileExists(binaryDir + "/CMakeCache.txt");

		if (clean && configured)
		{
			var cleanAction = CreateCMakeBuildCommand(settings, cmake, binaryDir);
			cleanAction.AppendArguments(settings.MakeCommandTemplate != null ? "clean" : "--target clean");
			if (!RunTool(context, runner, cleanAction))
				return false;
		}
		if (!build)
			return true;

		if (!configured)
		{
			runner.TryCreateDirectory(binaryDir);
			var configure = cmake.Clone();
			configure.WorkingDirectory = binaryDir;
			configure.AppendArguments("\"" + sourceDir + "\"");
			string generator = settings.CMakeMakefileType ?? AppHost.ActionRunner?.Settings?.CMake?.DefaultCMakeGenerator;
			if (!string.IsNullOrEmpty(generator))
				configure.AppendArguments("-G \"" + generator + "\"");
			configure.AppendArguments("-DCMAKE_BUILD_TYPE=" + GetBuildTypeName(settings, context.IdeInfo?.ConfigurationNameOverride));
			if (settings.ExportCompileCommands)
				configure.AppendArguments("-DCMAKE_EXPORT_COMPILE_COMMANDS=ON");
			// Colored output is turned off for generators other than Ninja.
			if (generator != "Ninja")
				configure.AppendArguments("-DCMAKE_COLOR_MAKEFILE=OFF");
			if (settings.ExtraPrefixDirectories?.Length > 0)
				configure.AppendArguments("\"-DCMAKE_PREFIX_PATH=" + string.Join(";", settings.ExtraPrefixDirectories).Replace('\\', '/') + "\"");
			if (settings.ExtraModuleDirectories?.Length > 0)
				configure.AppendArguments("\"-DCMAKE_MODULE_PATH=" + string.Join(";", settings.ExtraModuleDirectories).Replace('\\', '/') + "\"");
			foreach (var v in settings.ExtraConfigurationVariables ?? new string[0])
				if (!string.IsNullOrEmpty(v))
					configure.AppendArguments("\"-D" + v + "\"");
			if (!RunTool(context, runner, configure))
				return false;
		}

		return RunTool(context, runner, CreateCMakeBuildCommand(settings, cmake, binaryDir));
	}

	static CommandLineAction CreateCMakeBuildCommand(CMakeBuildSubsystemSettings settings, CommandLineAction cmake, string binaryDir)
	{
		CommandLineAction action;
		if (settings.MakeCommandTemplate != null && !string.IsNullOrEmpty(settings.MakeCommandTemplate.Command))
			action = settings.MakeCommandTemplate.Clone();
		else
		{
			action = cmake.Clone();
			action.Arguments = null;
			action.AppendArguments("--build \"" + binaryDir + "\"");
		}
		action.WorkingDirectory = binaryDir;
		return action;
	}

	/// <summary>
	/// The CMAKE_BUILD_TYPE: the configuration type of the settings; in the advanced project mode
	/// the selected configuration's name, cased as the settings say.
	/// </summary>
	static string GetBuildTypeName(CMakeBuildSubsystemSettings settings, string configurationName)
	{
		var modeSettings = settings.ProjectModeSettings;
		if (modeSettings == null || configurationName == null)
			return settings.ConfigurationType.ToString();
		switch (modeSettings.ConfigurationNameCase)
		{
			case CMakeBuildSubsystemSettings.ConfigurationTypeCase.Upper:
				return configurationName.ToUpperInvariant();
			case CMakeBuildSubsystemSettings.ConfigurationTypeCase.Lower:
				return configurationName.ToLowerInvariant();
			default:
				return configurationName;
		}
	}

	/// <summary>
	/// Expands the project's $(variables) in the command, reports the command line, then each line
	/// of its output to the log; false when the tool cannot start or exits with an error.
	/// </summary>
	internal static bool RunTool(PathSegments context, CommandRunner2 runner, CommandLineAction action, CommandFlags flags = CommandFlags.None)
	{
		// A build whose cancel event is set (/cancelevent:) starts no further tool.
		if (context.StopEvent?.WaitOne(0) == true)
			return false;
		action.Command = context.BuildEnv.ExpandVariables(action.Command);
		action.Arguments = context.BuildEnv.ExpandVariables(action.Arguments);
		action.WorkingDirectory = context.BuildEnv.ExpandVariables(action.WorkingDirectory);
		context.ReportCommand(action.CommandLine, OutputLineType.Raw, action);
		var result = runner.RunCommand(action.Command, action.Arguments, action.WorkingDirectory, action.Environment, -1, flags, (line, type) => context.Output?.LogMessage(line, type, action));
		if (result.Success)
			return true;
		if (result.OutputLines == null)
			context.ReportLine(string.Format("Cannot run {0} in {1}", action.Command, action.WorkingDirectory), OutputLineType.Error);
		else
			context.ReportLine(string.Format("{0} exited with code {1}", action.Command, result.ExitCode), OutputLineType.Error);
		return false;
	}

	/// <summary>
	/// What the command line says about the build beyond the project itself (/config:,
	/// /platform:, /solution:, /generatedmakefile:, /targetpath:, /cancelevent:).
	/// </summary>
	public class BuildSettings
	{
		/// <summary>
		/// Name of an event that cancels the build when it is set.
		/// </summary>
		public string CancelEvent;
		public string Configuration;
		public string GeneratedMakefile;
		/// <summary>
		/// The tool that runs the generated makefile ("Make" or "Ninja"; null for make).
		/// </summary>
		public string RemoteBuildTool;
		public string TargetPath;
		public string Platform;
		public string WorkingDirectory;
		public string SolutionPath;
	}

	/// <summary>
	/// A project resolved from the command line: its project file (where there is one), its
	/// settings file and the build settings.
	/// </summary>
	public class ProjectLaunchInfo
	{
		public string ProjectFile;
		public string SettingsFile;
		public BuildSettings BuildSettings;
	}

	/// <summary>
	/// What the IDE would pass on about the project when it is debugged, made from the command
	/// line: the selected configuration, platform and target (each null where not given; a
	/// relative target path is taken from the current directory).
	/// </summary>
	public static VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging GetDebuggingInfo(ProjectLaunchInfo launchInfo)
	{
		var settings = launchInfo.BuildSettings ?? new BuildSettings();
		return new VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging
		{
			ConfigurationNameOverride = settings.Configuration,
			ExplicitPlatformName = settings.Platform,
			TargetPath = settings.TargetPath == null ? null : System.IO.Path.GetFullPath(settings.TargetPath),
		};
	}
}
