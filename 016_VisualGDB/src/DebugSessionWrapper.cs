using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using VisualGDBExtensibility;
using ZalmeZa.Debugging;

/// <summary>
/// The debug engine's session: one GDB/MI session (004's GdbSession2) seen the way the engine
/// drives it (run, break, step, threads, breakpoints), with GDB's stops turned into the stop
/// reasons the engine sends to the IDE. The engine's files name it DebugSessionWrapper, which is 004's
/// debug-adapter client; they point here.
/// </summary>
public class DebugSessionWrapper : IDisposable
{
	readonly GdbSession2 m_Session;
	readonly ExceptionBreakmode m_Exceptions;
	/// <summary>
	/// The launch that started GDB (Launch), which runs the program and ends with the session.
	/// </summary>
	DebugLaunchContext m_Launch;
	readonly object m_Lock = new object();
	GDBSessionState m_State;
	bool m_StopRequested;
	bool m_Disposed;

	/// <summary>
	/// Raised on a pool thread for each stop, because GDB cannot answer on the thread that reports
	/// the stop.
	/// </summary>
	public event EventHandler<SessionStoppedEventArgs> Stopped;

	/// <summary>
	/// Raised once when GDB ends; Stopping tells whether Terminate asked for it.
	/// </summary>
	public event EventHandler<SessionEndRequestedEventArgs> EndRequested;

	/// <summary>
	/// Raised when GDB has bound breakpoints anew.
	/// </summary>
	public event EventHandler<BreakpointsChangedEventArgs> BreakpointsChanged;

	event EventHandler<ThreadEventArgs> m_ThreadEvent;

	public DebugSessionWrapper(GdbSession2 session)
	{
		m_Session = session ?? throw new ArgumentNullException(nameof(session));
		m_Exceptions = new ExceptionBreakmode(this);
		session.StopReceived += OnStopReceived;
		session.SessionEnded += OnSessionEnded;
		session.ThreadCreated += OnThreadCreated;
		session.ThreadExited += OnThreadExited;
		session.Options.BreakpointsUpdated += OnBreakpointsUpdated;
	}

	/// <summary>
	/// A session of the IDE's debugger that is not over GDB (004's HldpDebugSession: the CMake
	/// script debugger): the engine attaches only GDB sessions (ITestHost), so the GDB members are
	/// not used on it; the session handler tells the kinds apart.
	/// </summary>
	protected DebugSessionWrapper()
	{
	}

	/// <summary>
	/// A session over the GDB that the launch started (SessionAdapter).
	/// </summary>
	internal DebugSessionWrapper(DebugLaunchContext launch)
		: this(launch.q.Profile)
	{
		m_Launch = launch;
	}

	public GdbSession2 Session => m_Session;

	/// <summary>
	/// The launch that started GDB (the project, its hosts and the consoles of the session's
	/// sources); null for a session made over a GDB that was started otherwise.
	/// </summary>
	internal DebugLaunchContext LaunchContext => m_Launch;

	/// <summary>
	/// Starts GDB for the launch options the way the project's debug settings say (004's
	/// DebugLaunchContext) and loads the program, stopped before it runs.
	/// </summary>
	public static DebugSessionWrapper Launch(VisualGDB.GDBSessionLaunchOptions options)
	{
		var settings = options.CookedSettings ?? VisualGDB.VisualGDBProjectSettings2.Load(options.MainSettingsFile);
		var launch = new DebugLaunchContext(settings, AppHost.ActionRunner?.Connections, options, null, LaunchMode.Default, PathSegments.ContextKind.Default);
		try
		{
			launch.q.ApplySettings(null, false);
			return new SessionAdapter(launch);
		}
		catch
		{
			launch.Dispose();
			throw;
		}
	}

	public GDBSessionState GetSessionState()
	{
		lock (m_Lock)
			return m_State;
	}

	public void AddSessionEventHandler(EventHandler<ThreadEventArgs> handler) => m_ThreadEvent += handler;
	public void RemoveSessionEventHandler(EventHandler<ThreadEventArgs> handler) => m_ThreadEvent -= handler;

	/// <summary>
	/// Called before the engine announces itself: a GDB that has already gone is reported through
	/// the state, so that no event reaches the IDE.
	/// </summary>
	public void PrepareForEngineInitialization()
	{
		lock (m_Lock)
		{
			if (m_State == GDBSessionState.NotStarted)
				m_State = m_Session.IsGdbTerminated ? GDBSessionState.ExitedPrematurely : GDBSessionState.Starting;
		}
	}

	/// <summary>
	/// Starts the program: GDB runs it, or, when it is already attached (a process or a gdbserver
	/// target), continues it. The signal filters set before the start are applied first.
	/// </summary>
	public void StartSession(bool attached)
	{
		m_Exceptions.ApplyAll();
		SetRunning();
		if (m_Launch != null && !attached)
		{
			m_Launch.q.SetLogging(false);
			return;
		}

		string error;
		bool started = attached ? m_Session.TryContinue(out error) : m_Session.Run(out error);
		if (!started)
			throw new Exception(error ?? "GDB could not start the program");
	}

	/// <summary>
	/// The IDE is ending the debugging: GDB's end that follows is reported as asked for.
	/// </summary>
	public void NotifyShutdown()
	{
		lock (m_Lock)
			m_StopRequested = true;
		if (m_Launch != null)
			m_Launch.StopRequested = true;
	}

	public void Resume()
	{
		OnResuming();
		SetRunning();
		string error;
		if (!m_Session.TryContinue(out error))
			throw new Exception(error ?? "GDB could not resume the program");
	}

	/// <summary>
	/// Called before the program is resumed; GDB is still stopped, so commands can be sent.
	/// </summary>
	protected virtual void OnResuming()
	{
	}

	/// <summary>
	/// The kind of step that GDB makes for the one the engine asks for.
	/// </summary>
	protected virtual GdbDebugger.StepKind OnStepping(GdbDebugger.StepKind kind) => kind;

	public void Step(GdbDebugger.StepKind kind, int threadId)
	{
		SetRunning();
		string error;
		if (!m_Session.Step(OnStepping(kind), threadId, false, out error))
			throw new Exception(error ?? "GDB could not step the program");
	}

	public void CauseBreak()
	{
		if (!m_Session.SendInterrupt())
			throw new Exception("GDB could not interrupt the program");
	}

	/// <summary>
	/// Ends the session: the program is killed (forced), then GDB ends it the way its settings'
	/// exit action says and exits.
	/// </summary>
	public void Terminate(bool forced)
	{
		lock (m_Lock)
			m_StopRequested = true;
		if (m_Launch != null)
			m_Launch.StopRequested = true;

		if (forced)
			m_Session.ExecuteCommandFormat("kill");
		m_Session.Shutdown();
	}

	/// <summary>
	/// The debugged process as GDB knows it: the program's name (from its symbols) and its process
	/// ID (0 while GDB has not started or attached to it).
	/// </summary>
	public ProcessIdentity GetProcessIdentity()
	{
		var info = m_Session.ReadTargetInfo();
		string program = info.symEntryPoint;
		return new ProcessIdentity(string.IsNullOrEmpty(program) ? null : Path.GetFileNameWithoutExtension(program), info.nProcessID);
	}

	public ThreadDescriptor[] GetThreads(CommandOptions2 options)
	{
		return m_Session.GetThreads(options)?.Select(t => new ThreadDescriptor(t.Id, t.ThreadName, t.TargetId, t.State, t.Location)).ToArray();
	}

	public ExceptionBreakmode GetExceptionBreakmode() => m_Exceptions;

	/// <summary>
	/// The program and the shared libraries loaded into it.
	/// </summary>
	public IDebugModule[] GetDebugModules() => m_Session.ListModules()?.ToArray<IDebugModule>();

	/// <summary>
	/// Sets the breakpoint in GDB; null when GDB refused it. The engine keeps its own object for
	/// it in Tag, which a stop at it reports.
	/// </summary>
	public GdbSession2.BreakpointManager.Breakpoint2 CreateBreakpoint(BindLocation location)
	{
		if (location is BindLocation.SourceLineLocation line)
			return m_Session.Options.SetBreakpoint(line.Location.File.Path, line.Location.OneBasedLine, null);
		if (location is BindLocation.CodeAddressLocation address)
			return m_Session.Options.SetBreakpointAtAddress(address.Address);
		if (location is BindLocation.DataAddressLocation data)
			return m_Session.Options.SetBreakpointWithKind(data.Expression, false, true);
		return m_Session.Options.SetBreakpointByLocation(location.ToGDBLocation());
	}

	public bool DeleteBreakpoint(GdbSession2.BreakpointManager.Breakpoint2 breakpoint) => m_Session.Options.DeleteBreakpoint(breakpoint);

	/// <summary>
	/// The IDE's pass count: the program stops at the breakpoint only when its hit count is equal
	/// to, at least, or a multiple of the count.
	/// </summary>
	public bool SetPassCount(GdbSession2.BreakpointManager.Breakpoint2 breakpoint, BreakpointPassCountModeType mode, int count)
	{
		GdbSession2.BreakpointManager.SkipCountMode skip;
		switch (mode)
		{
			case BreakpointPassCountModeType.EqualTo:
				skip = GdbSession2.BreakpointManager.SkipCountMode.Equal;
				break;
			case BreakpointPassCountModeType.GreaterOrEqual:
				skip = GdbSession2.BreakpointManager.SkipCountMode.GreaterOrEqual;
				break;
			case BreakpointPassCountModeType.Mod:
				skip = GdbSession2.BreakpointManager.SkipCountMode.MultipleOf;
				break;
			default:
				skip = GdbSession2.BreakpointManager.SkipCountMode.Always;
				break;
		}
		return m_Session.Options.ApplyBreakpointSettings(breakpoint, skip, count);
	}

	/// <summary>
	/// Evaluates expressions in the frame (the IDE's watch, locals and immediate windows).
	/// </summary>
	public ProgramExpressionEvaluator CreateExpressionContext(IStackFrame frame) => (frame as GdbStackFrame)?.CreateExpressionEvaluator() ?? new ProgramExpressionEvaluator(m_Session, -1, frame.Level);

	/// <summary>
	/// Reads the program's memory and names its addresses (symbols, source lines).
	/// </summary>
	public GdbSession2 GetMemoryProvider() => m_Session;

	public IAbstractCodeLocation CreateAbstractCodeLocation(RawSourceLocation location) => location.IsValid ? new GdbCodeLocation(m_Session, location) : null;

	/// <summary>
	/// The IDE's path of a file that the program's symbols name: GDB runs here, so the files are
	/// where it says.
	/// </summary>
	public string GetConvertedPath(RawSourceFilePath path) => path.Path;

	/// <summary>
	/// Looks for a source file that is not where the symbols say in GDB's source directories
	/// ("directory" command); null when it is in none.
	/// </summary>
	public void LocateMissingSource(ref string path)
	{
		string name = Path.GetFileName(path ?? "");
		string found = null;
		foreach (string dir in (m_Session.GetGdbSetting("directories") ?? "").Split(Path.PathSeparator))
		{
			if (dir.Length == 0 || dir.StartsWith("$"))
				continue;
			string candidate = Path.Combine(dir, name);
			if (File.Exists(candidate))
			{
				found = candidate;
				break;
			}
		}
		path = found;
	}

	/// <summary>
	/// The path of a file as the debugged program's symbols name it.
	/// </summary>
	public RawSourceFilePath TranslateLocalPath(string fileName) => new RawSourceFilePath(m_Session.TranslatePath(fileName) ?? fileName);

	void SetRunning()
	{
		lock (m_Lock)
		{
			if (m_State != GDBSessionState.Dead && m_State != GDBSessionState.ExitedPrematurely)
				m_State = GDBSessionState.Running;
		}
	}

	void OnStopReceived(ResponseSession session, ItemEventArgs stop)
	{
		StopReason reason = CreateStopReason(stop);
		lock (m_Lock)
		{
			if (m_State != GDBSessionState.Dead)
				m_State = reason is StopReason.Exited ? GDBSessionState.TargetExited : GDBSessionState.Stopped;
		}

		ThreadPool.QueueUserWorkItem(_ => Stopped?.Invoke(this, new SessionStoppedEventArgs(reason)));
	}

	StopReason CreateStopReason(ItemEventArgs stop)
	{
		switch (stop.Reason)
		{
			case GDBController.KnownStopReason.Exited:
				return new StopReason.Exited(stop.ThreadId);
			case GDBController.KnownStopReason.Breakpoint:
			case GDBController.KnownStopReason.DataBreakpoint:
				int number = stop.Notification?.Results?.GetInt("bkptno", -1) ?? -1;
				var breakpoint = stop.Extra as GdbSession2.BreakpointManager.Breakpoint2 ?? m_Session.Options.GetBreakpoints(false)?.FirstOrDefault(b => b.Number == number);
				ulong address = 0;
				bool hasAddress = stop.Notification?.Results != null && stop.Notification.Results.TryGetULong("frame.addr", out address);
				return new StopReason.BreakpointHit(stop.ThreadId, breakpoint?.Tag ?? breakpoint, hasAddress ? address : null);
			case GDBController.KnownStopReason.SignalReceived:
				return new StopReason.Signal(stop.ThreadId, stop.Description ?? stop.RawReason);
			case GDBController.KnownStopReason.StepComplete:
				return new StopReason.StepComplete(stop.ThreadId);
			case GDBController.KnownStopReason.EntryPoint:
				return new StopReason.EntryPoint(stop.ThreadId);
			default:
				return new StopReason.Break(stop.ThreadId);
		}
	}

	void OnSessionEnded(ResponseSession session)
	{
		bool stopping;
		lock (m_Lock)
		{
			// GDB gone before the program was started counts as a premature exit; later it is a
			// dead session unless the program had exited or the session was asked to end.
			if (m_State == GDBSessionState.NotStarted || m_State == GDBSessionState.Starting)
				m_State = GDBSessionState.ExitedPrematurely;
			else if (m_State != GDBSessionState.TargetExited && !m_StopRequested)
				m_State = GDBSessionState.Dead;
			else
				m_State = GDBSessionState.Ended;
			stopping = m_StopRequested;
		}

		EndRequested?.Invoke(this, new SessionEndRequestedEventArgs(stopping));
	}

	void OnBreakpointsUpdated(List<GdbSession2.BreakpointManager.Breakpoint2> breakpoints, CompletionHandle handle, bool fromStop)
	{
		// The session releases its own handle when this returns; a copy keeps the program stopped
		// for as long as the engine defers.
		var args = new BreakpointsChangedEventArgs(breakpoints.ToArray(), handle?.Clone());
		BreakpointsChanged?.Invoke(this, args);
		if (!args.Deferred)
			args.Release();
	}

	void OnThreadCreated(ResponseSession session, int id, string groupId) => m_ThreadEvent?.Invoke(this, new ThreadEventArgs(ThreadEventKind.ThreadCreated, id, groupId));

	void OnThreadExited(ResponseSession session, int id, string groupId) => m_ThreadEvent?.Invoke(this, new ThreadEventArgs(ThreadEventKind.ThreadExited, id, groupId));

	public virtual void Dispose()
	{
		if (m_Disposed)
			return;

		m_Disposed = true;
		if (m_Session == null)
			return;
		m_Session.StopReceived -= OnStopReceived;
		m_Session.SessionEnded -= OnSessionEnded;
		m_Session.ThreadCreated -= OnThreadCreated;
		m_Session.ThreadExited -= OnThreadExited;
		m_Session.Options.BreakpointsUpdated -= OnBreakpointsUpdated;
		m_Launch?.Dispose();
	}
}
