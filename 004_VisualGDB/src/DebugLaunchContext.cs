using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Settings;

/// <summary>
/// The context of one debug launch of a project (/launch, /trace, unit test runs): the project
/// context with the launch options, and the debug session it starts.
/// </summary>
internal class DebugLaunchContext : PathSegments, ConsoleSignals.IWarningReporter
{
	public readonly GDBSessionLaunchOptions LaunchOptions;
	public readonly LaunchMode Driver;
	/// <summary>
	/// The consoles of the session's sources (GDB, the gdbserver, the program).
	/// </summary>
	public readonly GdbLogSink LogSink = new GdbLogSink();

	/// <summary>
	/// The session's log as the GDB session window reads it (LogSink).
	/// </summary>
	public GdbLogSink GDB => LogSink;
	IDebugCustomizationService _Session;

	/// <summary>
	/// Set when the user ended the debugging (the IDE's stop); an end of the session after that
	/// is no failure to report.
	/// </summary>
	public volatile bool StopRequested;

	/// <summary>
	/// Told by the signal monitor of a program that the session runs (ConsoleSignals) when the
	/// program does not answer a break signal as expected; the warning goes to the project's output.
	/// </summary>
	public ConsoleSignals.IWarningReporter WarningReporter => this;

	string ConsoleSignals.IWarningReporter.ProjectName => VisualGDBVersion.Constants.ProductName;

	void ConsoleSignals.IWarningReporter.ReportWarning(ConsoleSignals.WarningKind kind, string message) => ReportLine(message, ZalmeZa.Building.OutputLineType.Warning);

	public DebugLaunchContext(VisualGDBProjectSettings2 settings, ConnectionPool connections, GDBSessionLaunchOptions options, ActionRunnerBase output, LaunchMode driver, ContextKind kind)
		: base(settings, connections, output, kind, ContextFlags.Default, options?.ProjectInfo)
	{
		LaunchOptions = options;
		Driver = driver;
	}

	/// <summary>
	/// The debug session, started on first use.
	/// </summary>
	public IDebugCustomizationService q => _Session ?? (_Session = StartSession());

	/// <summary>
	/// The debug session once it has started (null before): what runs the program for this context.
	/// </summary>
	public DebugSessionBase Host => _Session as DebugSessionBase;

	/// <summary>
	/// The debug session once it has started (null before), as the windows of the session read
	/// it; the project's configuration stays reachable through ProjectContext4.
	/// </summary>
	public new IDebugCustomizationService Configuration => _Session;

	/// <summary>
	/// The program that the session debugs, as it was built on this machine.
	/// </summary>
	public string ElfFilePath => IdeInfo?.TargetPath;

	/// <summary>
	/// Makes path the program that the session debugs (ElfFilePath): a test run of a project with
	/// several test binaries (an mbed project's greentea tests) debugs the binary of its tests.
	/// </summary>
	public void SetPrimaryExecutable(string path)
	{
		IdeInfo.TargetPath = path;
	}

	/// <summary>
	/// The directory that relative source paths of the debugged program are taken from: the
	/// project's directory, where it is built.
	/// </summary>
	public string LauncherDirectory => ProjectDirectory;

	SourceFileIndex _FullClosureIndex;

	/// <summary>
	/// The source files of the project, to find the files that GDB names.
	/// </summary>
	public SourceFileIndex FullClosureIndex => _FullClosureIndex ?? (_FullClosureIndex = new SourceFileIndex(ProjectDirectory));

	/// <summary>
	/// GDB's own catch commands (exec, fork, system calls, C++ exceptions) work where GDB debugs a
	/// process that it runs or attaches to (DebugSessionBase).
	/// </summary>
	public bool CatchpointCommandsAvailable => _Session is DebugSessionBase;

	/// <summary>
	/// Catchpoints set through a TCF agent of the target; no session of this build debugs over one.
	/// </summary>
	public bool TcfCatchpointsAvailable => false;

	/// <summary>
	/// The user's own settings of the project's debug sessions, kept beside its settings file
	/// (VisualGDBProjectSettings2.Preferences); null for settings that were not read from a file.
	/// </summary>
	public VisualGDB.VisualGDBUserPreferences.PreferencesStore Preferences => ProjectSettings?.Preferences;

	/// <summary>
	/// Raised when a session of this context has saved the user preferences (OnPreferencesSaved:
	/// the CMake debugger's breakpoints), so that what shows them can read them again.
	/// </summary>
	public event EventHandler PreferencesSaved;

	public void OnPreferencesSaved() => PreferencesSaved?.Invoke(this, EventArgs.Empty);

	/// <summary>
	/// Waits up to timeout milliseconds for the session's program to end; true when it has ended
	/// or no session was started.
	/// </summary>
	/// <summary>
	/// The progress window of a run without debugging (LaunchGDBProjectWithoutDebugging); null
	/// otherwise.
	/// </summary>
	public Dravidor.GUI.Portable.Legacy.IItemizedProgressReporter ProgressReporter { get; set; }

	/// <summary>
	/// The test run that drives this session's program (set by the runner when it is made); null
	/// for a session that runs no tests.
	/// </summary>
	public TestRunnerBase TestRun { get; internal set; }

	SessionCommandEvents _CommandEvents;

	/// <summary>
	/// The commands that the session starts, as their consoles are registered in GDB's log.
	/// </summary>
	public SessionCommandEvents CommandEvents => _CommandEvents ?? (_CommandEvents = new SessionCommandEvents(LogSink));

	public bool Sync(int timeout) => Host?.WaitForEnd(timeout) ?? true;

	/// <summary>
	/// Starts the session and runs the program until the session ends.
	/// </summary>
	public void d1(DebugCustomizationSettings customization)
	{
		IDebugCustomizationService session = q;
		session.ApplySettings(customization ?? new DebugCustomizationSettings(), false);
		session.SetLogging(true);
	}

	/// <summary>
	/// Loads and runs the project's program without debugging (an embedded session programs the
	/// device first): the session starts, the program runs with the default settings, and the call
	/// returns when the session has ended. The consoles' lines go to log meanwhile.
	/// </summary>
	public void ExecuteProgramming(ProgrammingLogCollector log)
	{
		GDB.OutputStreamListener = log;
		d1(null);
	}

	/// <summary>
	/// Copies the project's built files to the machines they run on, as a Linux project's session
	/// deploys them before it starts (its RemoteDebugSession makes the session, with its edition
	/// check), without starting GDB; a project without that debug subsystem throws.
	/// </summary>
	public void DeployProjectRules()
	{
		var session = (DebugSessionBase)GetSubsystem<RemoteDebugSession>(true).CreateLaunchSession(this, LaunchOptions);
		session.DeployAllArtifacts();
	}

	/// <summary>
	/// A project whose debug settings run GDB on this machine (LocalDebugSubsystemSettings) gets a
	/// DebugSessionBase; an embedded project (EmbeddedDebugSubsystemSettings) the session of its
	/// EmbeddedDebugSubsystem; an Android project (AndroidDebugSubsystemSettings) the
	/// AndroidLaunchSession of its AndroidDebugSubsystem; a Linux project (RemoteDebugSubsystemSettings)
	/// the RemoteGdbSession of its RemoteDebugSession, after that one's edition check; a kernel
	/// extension (KEXTDebugSubsystemSettings) the KextDebugSession of its KextDebugSubsystem, after
	/// that one's. Other sessions are not in this build yet.
	/// </summary>
	IDebugCustomizationService StartSession()
	{
		var local = base.Configuration.Debug as VisualGDB.Backend.Subsystems.Debugging.LocalDebugSubsystemSettings;
		var launch = local?.LaunchGDBSettings as VisualGDBProjectHelpers.GDBLaunchParametersNewInstanceBase;
		if (launch != null && !ZalmeZa.Commands.RemoteHostSettings.IsValid(launch.RemoteHostOverride) && !(launch is VisualGDBProjectHelpers.GDBLaunchParametersPython))
			return new DebugSessionBase(this, local, LaunchOptions);
		if (base.Configuration.Debug is VisualGDB.Backend.Subsystems.Debugging.EmbeddedDebugSubsystemSettings)
			return GetSubsystem<EmbeddedDebugSubsystem>(true).StartDebugSession(this, LaunchOptions);
		if (base.Configuration.Debug is VisualGDB.Backend.Subsystems.Debugging.AndroidDebugSubsystemSettings)
			return GetSubsystem<AndroidDebugSubsystem>(true).StartDebugSession(this, LaunchOptions);
		if (base.Configuration.Debug is VisualGDB.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings)
			return GetSubsystem<RemoteDebugSession>(true).CreateLaunchSession(this, LaunchOptions);
		if (base.Configuration.Debug is VisualGDB.Backend.Subsystems.Debugging.KEXTDebugSubsystemSettings)
			return GetSubsystem<KextDebugSubsystem>(true).CreateSession(this, LaunchOptions);
		throw new NotSupportedException("Cannot start a debug session for " + ProjectDirectory + ": this build has no GDB session launcher for the project's debug settings");
	}

	public override void Dispose()
	{
		(_Session as IDisposable)?.Dispose();
		_Session = null;
		base.Dispose();
	}
}
