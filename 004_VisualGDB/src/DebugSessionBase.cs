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
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

/// <summary>
/// A GDB debug session of a project: starts GDB on this machine, hands its MI output to a
/// GdbSession2, loads the program with its arguments and working directory and runs it (the session
/// of LocalDebugSubsystemSettings). Sessions for other targets (a Linux machine, gdbserver,
/// profilers) override the steps they change. A launch with tracing parameters also records the
/// trace of its tracepoints (t2).
/// </summary>
internal class DebugSessionBase : da5, IDisposable
{
	protected readonly DebugLaunchContext Context;
	protected readonly DebugSubsystemSettingsBase DebugSettings;
	protected readonly GDBSessionLaunchOptions SessionLaunchOptions;
	protected GdbSession2 Session;
	RunOptions _GdbProcess;
	readonly ManualResetEvent _Ended = new ManualResetEvent(false);
	TraceViewingSession _Trace;

	public DebugSessionBase(DebugLaunchContext context, DebugSubsystemSettingsBase settings, GDBSessionLaunchOptions options)
	{
		Context = context;
		DebugSettings = settings;
		SessionLaunchOptions = options;
	}

	public GdbSession2 f_4 => Session;

	public i23 t2 => _Trace;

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
	/// Starts GDB (through sudo when the settings ask for it) and loads the program, stopped before
	/// it runs. A restart starts a new GDB in place of the old one.
	/// </summary>
	public virtual void a4(DebugCustomizationSettings customization, bool restart)
	{
		if (Session != null)
		{
			if (!restart)
				throw new InvalidOperationException("The debug session has already been started");
			StopGdb();
		}

		var parameters = LaunchParameters;
		string gdb = string.IsNullOrEmpty(parameters?.GDBExe) ? "gdb" : Context.BuildEnv.ExpandVariables(parameters.GDBExe);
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

		string workingDir = string.IsNullOrEmpty(parameters?.WorkingDirectory) ? Context.ProjectDirectory : Context.BuildEnv.ExpandVariables(parameters.WorkingDirectory);
		var action = new CommandLineAction { Command = gdb, Arguments = args, WorkingDirectory = workingDir, Environment = parameters?.GDBEnvironment };
		ConfigureEnvironment(DebugTool.GDB, action);
		Context.ReportCommand(action.CommandLine, ZalmeZa.Building.OutputLineType.Info, action);
		_GdbProcess = new RunOptions(action, session, null, RunOptions.Flags.Default, null);
		_GdbProcess.Start();
		Session = session;
		if (!session.AttachTransport(_GdbProcess, true) || !session.VersionInfo.IsValid)
			throw new Exception("Cannot start " + gdb + ": it did not answer as a GDB with the machine interface");
		session.SwapInterruptHandler(CreateInterruptStrategy());

		RunStartupCommands(DebugSettings?.AdditionalStartupCommands?.GDBPreStartupCommands);
		ConfigureDebugger();

		string program = DebuggedProgram;
		var loaded = session.ExecuteMi("-file-exec-and-symbols " + QuoteArgument(program));
		if (!loaded.Succeeded)
			throw new Exception("Cannot load " + program + ": " + loaded.ErrorMessage);
		if (!string.IsNullOrEmpty(workingDir))
			session.ExecuteMi("-environment-cd " + QuoteArgument(workingDir));
		if (!string.IsNullOrEmpty(parameters?.ProgramArguments))
			session.ExecuteMi("-exec-arguments " + Context.BuildEnv.ExpandVariables(parameters.ProgramArguments));
		foreach (var record in ModifiedEnvirionment.FromSingleString(parameters?.ProgramEnvironment)?.Records ?? new List<ModifiedEnvirionment.Record>())
			session.ExecuteCommandFormat("set environment {0}={1}", record.VariableName, Context.BuildEnv.ExpandVariables(record.Value));

		RunStartupCommands(DebugSettings?.AdditionalStartupCommands?.GDBStartupCommands);

		var tracing = SessionLaunchOptions?.ProjectInfo?.TracingParameters;
		if (tracing != null)
		{
			if (tracing.ReportFile != null || tracing.ExportedDescription != null)
				Context.ReportLine("The trace report is not written: this build has no writer for binary trace reports", ZalmeZa.Building.OutputLineType.Warning);
			_Trace = new TraceViewingSession(session, tracing);
			_Trace.Start();
		}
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
	public virtual void y1_2(bool waitForEnd)
	{
		if (Session == null)
			throw new InvalidOperationException("The debug session has not been started");
		string error;
		if (!Session.Run(out error))
			throw new Exception("Cannot start the program: " + error);
		if (waitForEnd)
			_Ended.WaitOne();
	}

	void StopGdb()
	{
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
	}

	public virtual void Dispose()
	{
		StopGdb();
	}
}
