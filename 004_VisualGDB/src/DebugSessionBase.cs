using System;
using System.Collections.Generic;
using System.Threading;
using VisualGDB;
using VisualGDB.Backend;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDBProjectHelpers;
using VisualGDBExtensibility;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

/// <summary>
/// A GDB debug session of a project: starts GDB on this machine, hands its MI output to a
/// GdbSession2, loads the program with its arguments and working directory and runs it (the session
/// of LocalDebugSubsystemSettings). Sessions for other targets (a Linux machine, gdbserver,
/// profilers) override the steps they change. A launch with tracing parameters also records the
/// trace of its tracepoints (Trace).
/// </summary>
internal class DebugSessionBase : ITracingDebugSession, IDisposable
{
	protected readonly DebugLaunchContext Context;
	protected readonly DebugSubsystemSettingsBase DebugSettings;
	protected readonly GDBSessionLaunchOptions SessionLaunchOptions;
	protected GdbSession2 Session;
	CommandChannel _GdbProcess;
	CommandRunner2 _TargetRunner, _GdbRunner;
	readonly ManualResetEvent _Ended = new ManualResetEvent(false);
	TraceViewingSession _Trace;

	public DebugSessionBase(DebugLaunchContext context, DebugSubsystemSettingsBase settings, GDBSessionLaunchOptions options)
	{
		Context = context;
		DebugSettings = settings;
		SessionLaunchOptions = options;
	}

	public GdbSession2 Profile => Session;

	/// <summary>
	/// Raised when the session has created its GDB session, before GDB starts.
	/// </summary>
	public event StateChangedHandler StateChanged;

	public bool IsEnabled => false;

	/// <summary>
	/// Runs the commands of the machine that runs GDB.
	/// </summary>
	public CommandRunner2 Transport => GdbRunner;

	public string ProfileName => null;

	public StepOverInterruptsContext StepContext => StepOverContext;

	public System.Collections.Generic.IEnumerable<IHighLevelLanguageEngine> GetEngines() => null;

	/// <summary>
	/// Starts the program without the debugger (RunLaunchCommand).
	/// </summary>
	public void LoadProfile(LaunchRequest profile)
	{
		RunLaunchCommand(profile);
	}

	/// <summary>
	/// Detaches GDB from the program, which goes on running.
	/// </summary>
	public void Disconnect()
	{
		if (Session == null)
			throw new InvalidOperationException("The debug session has not been started");
		var result = Session.ExecuteMi("-target-detach");
		if (!result.Succeeded)
			throw new Exception("Detaching failed: " + result.ErrorMessage);
	}

	public ITraceRecording Trace => _Trace;

	/// <summary>
	/// How the program is started: its file, arguments, working directory and the GDB to use.
	/// </summary>
	protected GDBLaunchParametersNewInstanceBase LaunchParameters => (DebugSettings as DirectDebugSubsystemSettingsBase)?.LaunchGDBSettings as GDBLaunchParametersNewInstanceBase;

	/// <summary>
	/// The program as GDB loads it: the launch parameters' program, else the project's target.
	/// </summary>
	protected virtual string DebuggedProgram
	{
		get
		{
			string program = LaunchParameters?.DebuggedProgram;
			if (string.IsNullOrEmpty(program))
				program = "$(TargetPath)";
			return Context.BuildEnv.ExpandVariables(program);
		}
	}

	/// <summary>
	/// The program whose environment ConfigureEnvironment sets: GDB itself (the program it starts
	/// inherits it), the gdbserver that starts the program, or another command run for the session.
	/// </summary>
	public enum DebugTool
	{
		Generic,
		GDB,
		GDBServer,
	}

	/// <summary>
	/// Adds what the session's settings ask for to the environment of a tool it starts; GDB on this
	/// machine runs with the launch parameters' GDB environment alone.
	/// </summary>
	protected virtual void ConfigureEnvironment(DebugTool tool, CommandLineAction action)
	{
	}

	/// <summary>
	/// How a running target is stopped (break-in, or a command sent while it runs).
	/// </summary>
	protected virtual IInterruptHandler CreateInterruptStrategy()
	{
		return new GdbInterruptHandler(Session);
	}

	/// <summary>
	/// A gdbserver that a session started for its program: its settings and its console.
	/// </summary>
	public class GdbServerInstance
	{
		public VisualGDBProjectHelpers.CommonGDBServerSettings ServerSettings;
		public CommandArgs2 ServerProcess;
	}

	/// <summary>
	/// The gdbserver that runs the program; null while GDB starts the program itself (as every
	/// session of this build does).
	/// </summary>
	protected GdbServerInstance GdbServer;

	/// <summary>
	/// Runs commands on the machine that the program runs on: the project's target host, or this
	/// computer.
	/// </summary>
	protected CommandRunner2 TargetRunner => _TargetRunner ?? (_TargetRunner = Context.GetCommandRunner(Context.TargetHost, false));

	/// <summary>
	/// Runs commands on the machine that runs GDB: the host that the debug settings name, else the
	/// target host, else this computer.
	/// </summary>
	protected CommandRunner2 GdbRunner => _GdbRunner ?? (_GdbRunner = Context.GetCommandRunner(Context.DebugHost, false));

	/// <summary>
	/// The console of the debugged program (SetupTerminal sets it); null while the program writes
	/// to GDB's own console.
	/// </summary>
	protected CommandArgs2 ProgramConsole { get; private set; }

	/// <summary>
	/// Makes the console the debugged program's: the previous one is closed. The level tells what
	/// the console's lines are in the session log.
	/// </summary>
	protected void SetInferiorTerminal(CommandArgs2 console, GdbLogSink.LogLevel level)
	{
		if (ProgramConsole != null && ProgramConsole != console)
			ProgramConsole.Dispose();
		ProgramConsole = console;
		if (console != null)
			Context.LogSink.AddSource(GdbLogSink.LogSource.Primary, level, console, null);
	}

	/// <summary>
	/// Gives the program a console of its own (a terminal on the machine that runs it) once GDB
	/// has started, before the program is loaded; env is the environment of a terminal program
	/// started for it. Here the program writes to GDB's console.
	/// </summary>
	protected virtual void SetupTerminal(CommandRunner2 runner, ModifiedEnvirionment env)
	{
	}

	/// <summary>
	/// How the program is started under a gdbserver (the gdbserver of the launch parameters).
	/// </summary>
	protected DeploymentModel.LaunchSettings LaunchSettings => new DeploymentModel.LaunchSettings(LaunchParameters, Context.BuildEnv);

	/// <summary>
	/// The built files that are copied to the machines they run on before the program starts
	/// (stripped of their debug symbols where the settings ask for it and strip is not set); null
	/// when nothing is copied, as for a program debugged where it was built.
	/// </summary>
	protected virtual List<DeploymentModel.DeploymentTarget> CollectDeployedArtifacts(bool strip = false)
	{
		return null;
	}

	/// <summary>
	/// Copies every file of CollectDeployedArtifacts to where it runs.
	/// </summary>
	protected internal void DeployAllArtifacts()
	{
		var targets = CollectDeployedArtifacts(false);
		if (targets == null)
			return;
		foreach (var target in targets)
			if (target.Condition != VisualGDB.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings.DeploymentCondition.Never)
				target.Deploy(Context);
	}

	/// <summary>
	/// What is asked for when the program is started without the debugger.
	/// </summary>
	public class LaunchRequest
	{
		/// <summary>
		/// The machine that runs the program's gdbserver; not set for this computer.
		/// </summary>
		public ZalmeZa.Commands.RemoteHostSettings RemotePath;
		/// <summary>
		/// A running process to attach to instead of starting the program.
		/// </summary>
		public int? PythonPyCAttachPID;
	}

	/// <summary>
	/// Starts the program without the debugger, with the arguments, working directory and
	/// environment of the launch parameters, in a console of its own on this computer.
	/// </summary>
	public virtual void RunLaunchCommand(LaunchRequest request)
	{
		var parameters = LaunchParameters;
		var environment = new ModifiedEnvirionment();
		foreach (var record in ModifiedEnvirionment.FromSingleString(parameters?.ProgramEnvironment)?.Records ?? new List<ModifiedEnvirionment.Record>())
			environment.Set(record.VariableName, Context.BuildEnv.ExpandVariables(record.Value));
		var action = new CommandLineAction
		{
			Command = DebuggedProgram,
			Arguments = string.IsNullOrEmpty(parameters?.ProgramArguments) ? null : Context.BuildEnv.ExpandVariables(parameters.ProgramArguments),
			WorkingDirectory = string.IsNullOrEmpty(parameters?.WorkingDirectory) ? Context.ProjectDirectory : Context.BuildEnv.ExpandVariables(parameters.WorkingDirectory),
			Environment = environment,
		};
		ConfigureEnvironment(DebugTool.Generic, action);
		Context.ReportCommand(action.CommandLine, ZalmeZa.Building.OutputLineType.Info, action);
		bool startupError;
		var program = new AsyncTool(action, System.IO.Path.GetFileName(action.Command), null, false, out startupError, false, false, null);
		if (startupError)
			throw new Exception(program.AllText.Trim());
	}

	/// <summary>
	/// The analyzer that runs the program under itself for this session (valgrind); null when GDB
	/// starts the program itself.
	/// </summary>
	protected virtual LocalAnalysisBackend CreateProfiler()
	{
		return null;
	}

	LocalAnalysisBackend _Profiler;

	/// <summary>
	/// A second runner on the target for the session's helpers (the live-memory agent), so that
	/// they do not wait behind the program's console.
	/// </summary>
	protected CommandRunner2 AuxiliaryRunner;

	/// <summary>
	/// The GDB session whose program the live-memory agent reads.
	/// </summary>
	protected GdbSession2 ProcessLauncherInternal => Session;

	/// <summary>
	/// The connection of the live-memory evaluator to the live-watch engine.
	/// </summary>
	protected IDisposable LiveMemoryEvaluator;

	/// <summary>
	/// The gcov data of this run, when the session collects coverage (GetCoverageDirectories).
	/// </summary>
	protected CoverageTracker CoverageTracker;

	/// <summary>
	/// Where the program writes its coverage data and where its build left the notes; null when
	/// the session collects no coverage.
	/// </summary>
	public virtual VisualGDB.Backend.Subsystems.CoverageDirectorySet[] GetCoverageDirectories()
	{
		return null;
	}

	/// <summary>
	/// The steps of every launch of the program, with the debugger or without it: coverage data
	/// of earlier runs is cleared.
	/// </summary>
	protected void PerformInitializationSteps()
	{
		var directories = GetCoverageDirectories();
		if (directories != null && directories.Length > 0)
			CoverageTracker = new CoverageTracker(TargetRunner, directories);
	}

	/// <summary>
	/// Prepares what the live-memory agent needs: the runner it runs on (AuxiliaryRunner, a second
	/// connection to the target) and the environment of the program.
	/// </summary>
	protected virtual void InitializeLiveMemory(out ModifiedEnvirionment Env, out CommandRunner2 DebugConnection)
	{
		if (AuxiliaryRunner == null)
			AuxiliaryRunner = AppHost.ActionRunner.Connections.Connect(Context.TargetHost, ConnectionMode.Command, null);
		Env = ModifiedEnvirionment.FromSingleString(LaunchParameters?.ProgramEnvironment) ?? new ModifiedEnvirionment();
		DebugConnection = AuxiliaryRunner;
	}

	/// <summary>
	/// The files of the session as the live-watch engine reads them: here they are where GDB
	/// sees them.
	/// </summary>
	public class SourceFileCache : ILiveWatchHost.IFileCache
	{
		protected readonly DebugSessionBase Owner;
		protected readonly DebugLaunchContext Context;
		protected readonly GdbSession2 Session;

		public SourceFileCache(DebugSessionBase owner, DebugLaunchContext context, GdbSession2 session)
		{
			Owner = owner;
			Context = context;
			Session = session;
		}

		/// <summary>
		/// A path on this computer of the file that GDB names.
		/// </summary>
		public virtual string CacheFile(string path, MeldeTia.OperationStatusReporter reporter)
		{
			return path;
		}
	}

	/// <summary>
	/// A live-watch session over the running program, from the IDE's live-watch engine.
	/// </summary>
	public virtual ILiveWatchSession CreateWatchProvider()
	{
		var engine = AppHost.ActionRunner.LiveWatch ?? throw new NotSupportedException("This host has no live-watch engine");
		return engine.CreateSession(FileFlags.Write | FileFlags.Hidden, null, null, new SourceFileCache(this, Context, Session));
	}

	public virtual StepOverInterruptsContext StepOverContext => null;

	public virtual bool KeepConsoleAfterExit => false;

	protected virtual bool RunUnderSudo => false;

	/// <summary>
	/// Settings of the session that the project's debug settings do not set (for example the
	/// scheduler locking commands of the step-over context) are applied here, after GDB has started
	/// and before the program is loaded.
	/// </summary>
	protected virtual void ConfigureDebugger()
	{
	}

	/// <summary>
	/// The GDB that the session starts: the launch parameters' GDB, else the one on the PATH.
	/// </summary>
	protected virtual string GDBExecutable => string.IsNullOrEmpty(LaunchParameters?.GDBExe) ? "gdb" : Context.BuildEnv.ExpandVariables(LaunchParameters.GDBExe);

	/// <summary>
	/// Starts the loaded program: GDB runs it here (-exec-run).
	/// </summary>
	protected virtual bool StartProgram(out string error) => Session.Run(out error);

	/// <summary>
	/// Starts GDB (through sudo when the settings ask for it) and loads the program, stopped before
	/// it runs. A restart starts a new GDB in place of the old one.
	/// </summary>
	public virtual void ApplySettings(DebugCustomizationSettings customization, bool restart)
	{
		if (Session != null)
		{
			if (!restart)
				throw new InvalidOperationException("The debug session has already been started");
			StopGdb();
		}

		PerformInitializationSteps();
		var parameters = LaunchParameters;
		string gdb = GDBExecutable;
		string args = "--interpreter=mi2 -q -nx";
		if (RunUnderSudo)
		{
			args = gdb + " " + args;
			gdb = "sudo";
		}

		var session = new GdbSession2(DebugSettings?.AdditionalGDBSettings ?? new GDBController.GDBSettings(), RegularExpressionCollection.BuildGDBSessionProfile());
		session.SessionEnded += s => _Ended.Set();
		session.StopReceived += OnStopReceived;
		_Ended.Reset();
		StateChanged?.Invoke(session);

		string workingDir = string.IsNullOrEmpty(parameters?.WorkingDirectory) ? Context.ProjectDirectory : Context.BuildEnv.ExpandVariables(parameters.WorkingDirectory);
		var action = new CommandLineAction { Command = gdb, Arguments = args, WorkingDirectory = workingDir, Environment = parameters?.GDBEnvironment };
		ConfigureEnvironment(DebugTool.GDB, action);
		Context.ReportCommand(action.CommandLine, ZalmeZa.Building.OutputLineType.Info, action);
		if (GdbRunner.IsLocal)
		{
			var process = new RunOptions(action, session, null, RunOptions.Flags.Default, null);
			process.Start();
			_GdbProcess = process;
		}
		else
			_GdbProcess = GdbRunner.StartSessionProcessFromAction(session, action);
		Session = session;
		if (!session.AttachTransport(_GdbProcess, true) || !session.VersionInfo.IsValid)
			throw new Exception("Cannot start " + gdb + ": it did not answer as a GDB with the machine interface");
		session.SwapInterruptHandler(CreateInterruptStrategy());

		RunStartupCommands(DebugSettings?.AdditionalStartupCommands?.GDBPreStartupCommands);
		ConfigureDebugger();

		string program = DebuggedProgram;
		_Profiler = CreateProfiler();
		if (_Profiler != null)
		{
			// The analyzer starts the program stopped before its first instruction, with a
			// console of its own; its vgdb serves GDB in place of a gdbserver.
			var vgdb = _Profiler.CreateVgdbCommand(Context.TargetHost, null, program, null, action.Environment, Context);
			var console = new RemoteConsoleProgram { Title = "vgdb" };
			GdbServer = new GdbServerInstance { ServerProcess = console };
			TargetRunner.StartPipedProcessFromAction(console, vgdb, CommandFlags.Asynchronous);
		}
		SetupTerminal(GdbRunner, action.Environment);

		var loaded = session.ExecuteMi("-file-exec-and-symbols " + QuoteArgument(program));
		if (!loaded.Succeeded)
			throw new Exception("Cannot load " + program + ": " + loaded.ErrorMessage);

		if (_Profiler != null)
			_Profiler.AttachHandlers(session, Context);
		if (!string.IsNullOrEmpty(workingDir))
			session.ExecuteMi("-environment-cd " + QuoteArgument(workingDir));
		if (!string.IsNullOrEmpty(parameters?.ProgramArguments))
			session.ExecuteMi("-exec-arguments " + Context.BuildEnv.ExpandVariables(parameters.ProgramArguments));
		foreach (var record in ModifiedEnvirionment.FromSingleString(parameters?.ProgramEnvironment)?.Records ?? new List<ModifiedEnvirionment.Record>())
			session.ExecuteCommandFormat("set environment {0}={1}", record.VariableName, Context.BuildEnv.ExpandVariables(record.Value));

		RunStartupCommands(DebugSettings?.AdditionalStartupCommands?.GDBStartupCommands);
		ApplyUserPreferences(session);

		var tracing = SessionLaunchOptions?.ProjectInfo?.TracingParameters;
		if (tracing != null)
		{
			if (tracing.ReportFile != null || tracing.ExportedDescription != null)
				Context.ReportLine("The trace report is not written: this build has no writer for binary trace reports", ZalmeZa.Building.OutputLineType.Warning);
			_Trace = new TraceViewingSession(session, tracing);
			_Trace.Start();
		}
	}

	/// <summary>
	/// The user's own settings of the project's sessions (Context.Preferences) go with the session
	/// (the RTOS plug-in keeps its settings there), and the signal handling and catchpoints that the
	/// user chose in the GDB session window last time are set again.
	/// </summary>
	void ApplyUserPreferences(GdbSession2 session)
	{
		session._UpdatedPreferences = Context.Preferences;
		var preferences = Context.Preferences?.GetValue(false) as VisualGDB.VisualGDBUserPreferences.DebugPreferencesBase;
		if (preferences?.ChangedSignals != null)
			session.SignalController?.RegisterSignalNames(preferences.ChangedSignals, true);
		if (preferences?.CatchpointConfiguration != null)
			session.Options.SetCatchpoints(preferences.CatchpointConfiguration);
	}

	void RunStartupCommands(string[] commands)
	{
		if (commands == null)
			return;
		foreach (var command in commands)
		{
			var result = Session.ExecuteCommandFormat("{0}", Context.BuildEnv.ExpandVariables(command));
			if (result != null && !result.Succeeded)
				Context.ReportLine(command + ": " + result.ErrorMessage, ZalmeZa.Building.OutputLineType.Warning);
		}
	}

	static string QuoteArgument(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

	void OnStopReceived(ResponseSession sender, ItemEventArgs e)
	{
		if (e.Reason == GDBController.KnownStopReason.Exited)
			_Ended.Set();
	}

	/// <summary>
	/// Runs the program; with waitForEnd, returns when it has exited or GDB has ended.
	/// </summary>
	public virtual void SetLogging(bool waitForEnd)
	{
		if (Session == null)
			throw new InvalidOperationException("The debug session has not been started");
		string error;
		if (_Profiler != null)
			_Profiler.ReadGdbOutput(Session, Context);
		else if (!StartProgram(out error))
			throw new Exception("Cannot start the program: " + error);
		if (AppHost.ActionRunner?.LiveWatch != null)
			InitializeLiveMemory(out _, out _);
		if (waitForEnd)
			_Ended.WaitOne();
	}

	public bool WaitForEnd(int timeout) => _Ended.WaitOne(timeout);

	/// <summary>
	/// Takes in an end of the session that no stop record reported (GDB gone).
	/// </summary>
	public void Refresh()
	{
		if (Session == null || Session.GdbExited)
			_Ended.Set();
	}

	/// <summary>
	/// Stops the program and GDB (a test that ran past its time), as the session's exit action
	/// says.
	/// </summary>
	public void Abort()
	{
		var session = Session;
		if (session != null && !session.GdbExited)
			session.Shutdown();
		_Ended.Set();
	}

	void StopGdb()
	{
		_Profiler?.Dispose();
		_Profiler = null;
		GdbServer?.ServerProcess?.Dispose();
		GdbServer = null;
		LiveMemoryEvaluator?.Dispose();
		LiveMemoryEvaluator = null;
		_Trace?.Dispose();
		_Trace = null;
		if (Session != null)
		{
			if (!Session.GdbExited)
				Session.ExecuteCommandFormat("kill");
			RunStartupCommands(DebugSettings?.AdditionalStartupCommands?.GDBFinalizationCommands);
			Session.Dispose();
			Session = null;
		}
		_GdbProcess = null;
		if (!KeepConsoleAfterExit)
			SetInferiorTerminal(null, GdbLogSink.LogLevel.Program);
	}

	public virtual void Dispose()
	{
		StopGdb();
	}
}
