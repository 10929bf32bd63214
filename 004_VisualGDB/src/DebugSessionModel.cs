using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dravidor.GUI.WPF.SmartTextEditors;

/// <summary>
/// The IDE's model of the debugger that its tool windows follow: the GDB sessions running under it
/// (InnerSessions), the state of the program at its last stop (LastStopModel) and the context
/// events. DebugContextEvent reports Empty2 when a stop produced a new stop model, FlagChanged(true)
/// when another thread was activated, and Cleared when the program resumes or its session ends.
/// DebugLifecycleEvent reports Opened and RequestReceived when a session is attached, and
/// ResponseReceived when it ends.
/// </summary>
public class DebugSessionModel
{
	readonly object _Lock = new object();
	readonly List<GdbSessionModel> _Sessions = new List<GdbSessionModel>();
	StopModel _LastStop;
	WatchFlags _DebuggerRequests;
	bool _IsRunning;

	/// <summary>
	/// What the thread view asks for while the program runs: Modified keeps the last stop's thread
	/// list up to date as GDB reports threads starting and exiting (IDebugStopModel.ThreadsChanged).
	/// Expanded asks for their locations, which GDB gives only at the next stop.
	/// </summary>
	public WatchFlags ContinuousExecutionRequests { get; set; }

	/// <summary>
	/// The IDE's side of the debugger's views, handed in by the IDE; null without one.
	/// </summary>
	public DebuggerGuiService GUI { get; set; }

	/// <summary>
	/// The open solution, handed in by the IDE: its SettingsRoot.Thresholds, which the stack view
	/// edits, limit the frames that the stack view gets. Without one the defaults apply.
	/// </summary>
	public IWorkspaceWithPreferences Workspace { get; set; }

	public event EventHandler<FlagEventArgs> DebugContextEvent;
	public event EventHandler<SessionEventArgs> DebugLifecycleEvent;

	public InnerDebugSessionModel[] InnerSessions
	{
		get
		{
			lock (_Lock)
				return _Sessions.ToArray();
		}
	}

	/// <summary>
	/// The program's state at its last stop; it stays while the program runs (its tool windows
	/// show it as stale) and is null once the session ends.
	/// </summary>
	public IDebugStopModel LastStopModel => _LastStop;

	/// <summary>
	/// Whether the program is stopped in the debugger, so that the IDE is in a debug context
	/// (an AI session started now debugs instead of editing).
	/// </summary>
	public bool IsDebugContext => _LastStop != null;

	/// <summary>
	/// Reads and writes memory through the session of the last stop (else the first session); null
	/// without a session.
	/// </summary>
	public IDebugMemoryAccessor MemoryManager
	{
		get
		{
			GdbSession2 session = _LastStop?.CurrentThread?.Session ?? InnerSessions.OfType<GdbSessionModel>().FirstOrDefault()?.Session;
			return session == null ? null : new GdbMemoryAccessor(session);
		}
	}

	/// <summary>
	/// What the stack view asks for at each stop: Hidden loads the frames of the current thread
	/// (DebugThread.StackFrameLocationsAndFunctionArguments, as Workspace's limits allow), Locked lists them with their function
	/// arguments, Selected unwinds them past main. A request added at a stop is served at once.
	/// </summary>
	public WatchFlags DebuggerRequests
	{
		get => _DebuggerRequests;
		set
		{
			WatchFlags added = value & ~_DebuggerRequests;
			_DebuggerRequests = value;
			if ((added & StackViewRequests) != 0 && !_IsRunning)
				LoadStackViewFrames(_LastStop?.CurrentThread);
		}
	}

	const WatchFlags StackViewRequests = WatchFlags.Hidden | WatchFlags.Locked | WatchFlags.Selected;

	void LoadStackViewFrames(DebugThread thread)
	{
		WatchFlags requests = _DebuggerRequests;
		if (thread != null && (requests & WatchFlags.Hidden) != 0)
			ThreadPool.QueueUserWorkItem(_ => thread.LoadStackViewFrames((requests & WatchFlags.Locked) != 0, (requests & WatchFlags.Selected) != 0, (Workspace?.LoadPreferences<SettingsRoot>()?.Item ?? new SettingsRoot()).Thresholds));
	}

	public void Attach(GdbSession2 session)
	{
		var inner = new GdbSessionModel(session);
		lock (_Lock)
			_Sessions.Add(inner);
		session.StopReceived += Session_StopReceived;
		session.CommandSending += Session_CommandSending;
		session.SessionEnded += Session_SessionEnded;
		session.ThreadCreated += Session_ThreadCreated;
		session.ThreadExited += Session_ThreadExited;
		DebugLifecycleEvent?.Invoke(this, new SessionEventArgs.Opened());
		DebugLifecycleEvent?.Invoke(this, new SessionEventArgs.RequestReceived(inner));
	}

	void Session_StopReceived(ResponseSession session, ItemEventArgs stop)
	{
		// The threads are listed through GDB, which cannot answer on the thread that reports the
		// stop.
		ThreadPool.QueueUserWorkItem(_ => ReportStop((GdbSession2)session, stop));
	}

	void ReportStop(GdbSession2 session, ItemEventArgs stop)
	{
		_IsRunning = false;
		if (stop.Reason == GDBController.KnownStopReason.Exited)
		{
			_LastStop = null;
			DebugContextEvent?.Invoke(this, new FlagEventArgs.Cleared());
			return;
		}

		DebugThread[] threads = session.GetThreads()?.Select(t => new DebugThread(this, session, t)).ToArray();
		_LastStop = new StopModel(threads, threads?.FirstOrDefault(t => t.Id.Number == stop.ThreadId) ?? threads?.FirstOrDefault());
		DebugContextEvent?.Invoke(this, new FlagEventArgs.Empty2());
		LoadStackViewFrames(_LastStop.CurrentThread);
	}

	void Session_CommandSending(ResponseSession session, ExecutionState2 state)
	{
		_IsRunning = true;
		DebugContextEvent?.Invoke(this, new FlagEventArgs.Cleared());
	}

	void Session_SessionEnded(ResponseSession session)
	{
		GdbSession2 gdb = (GdbSession2)session;
		gdb.StopReceived -= Session_StopReceived;
		gdb.CommandSending -= Session_CommandSending;
		gdb.SessionEnded -= Session_SessionEnded;
		gdb.ThreadCreated -= Session_ThreadCreated;
		gdb.ThreadExited -= Session_ThreadExited;
		GdbSessionModel inner;
		lock (_Lock)
		{
			inner = _Sessions.FirstOrDefault(s => s.Session == gdb);
			_Sessions.Remove(inner);
		}
		_LastStop = null;
		DebugContextEvent?.Invoke(this, new FlagEventArgs.Cleared());
		DebugLifecycleEvent?.Invoke(this, new SessionEventArgs.ResponseReceived(inner));
	}

	void Session_ThreadCreated(ResponseSession session, int id, string groupId)
	{
		StopModel stop = _LastStop;
		if (stop?.Threads != null && (ContinuousExecutionRequests & WatchFlags.Modified) != 0)
			stop.ReplaceThreads(null, new[] { new DebugThread(this, (GdbSession2)session, new GdbDebugger.ThreadInfo { Id = id }) });
	}

	void Session_ThreadExited(ResponseSession session, int id, string groupId)
	{
		StopModel stop = _LastStop;
		if (stop?.Threads != null && (ContinuousExecutionRequests & WatchFlags.Modified) != 0)
		{
			DebugThread[] exited = stop.Threads.Where(t => t.Id.Number == id).ToArray();
			if (exited.Length > 0)
				stop.ReplaceThreads(exited, null);
		}
	}

	internal void ActivateThread(DebugThread thread)
	{
		StopModel stop = _LastStop;
		if (stop == null || stop.Threads == null || !stop.Threads.Contains(thread))
			throw new InvalidOperationException("Thread " + thread + " is not a thread of the last stop");

		CommandResult result = thread.Session.SwitchThread(ResponseSession.DebugThread.FromThreadId(thread.Id.Number));
		if (result == null || !result.Succeeded)
			throw new Exception(result?.ErrorMessage ?? "Failed to select thread " + thread);
		stop.CurrentThread = thread;
		foreach (var other in stop.Threads)
			MarkFrames(other, null);
		DebugContextEvent?.Invoke(this, new FlagEventArgs.FlagChanged(true));
		LoadStackViewFrames(thread);
	}

	/// <summary>
	/// Selects the frame of the thread in GDB, activating the thread first where it is not the
	/// current one, then has the IDE show the frame's source or instructions (InCallStackViewOnly
	/// shows nothing).
	/// </summary>
	internal void ActivateFrame(DebugThread thread, DebugStackFrame frame, FrameActivationMode mode)
	{
		if (_LastStop?.CurrentThread != thread)
			ActivateThread(thread);

		CommandResult result = thread.Session.SelectFrame(ResponseSession.DebugThread.FromThreadId(thread.Id.Number), frame.Level);
		if (result == null || !result.Succeeded)
			throw new Exception(result?.ErrorMessage ?? "Failed to select frame " + frame);
		MarkFrames(thread, frame);
		if (mode != FrameActivationMode.InCallStackViewOnly)
			GUI?.ShowFrameLocation(frame, mode);
	}

	/// <summary>
	/// The innermost frame of a thread is marked Current in the current thread and OtherThread in
	/// the others; the selected frame further out is marked SelectedParent.
	/// </summary>
	static void MarkFrames(DebugThread thread, DebugStackFrame selected)
	{
		foreach (var f in thread.CallStack ?? new DebugStackFrame[0])
		{
			if (f.Level == 0)
				f.SelectionState = thread.IsCurrent ? ZalmeZa.Debugging.ObservableLineExecutionState.Current : ZalmeZa.Debugging.ObservableLineExecutionState.OtherThread;
			else
				f.SelectionState = f.Level == selected?.Level ? ZalmeZa.Debugging.ObservableLineExecutionState.SelectedParent : ZalmeZa.Debugging.ObservableLineExecutionState.None;
		}
	}

	/// <summary>
	/// Translates an expression typed in the IDE into what the debugger evaluates: GDB expands the
	/// preprocessor macros in it as they are defined at the current location (the program carries
	/// them when built with -g3). Null when no session translated it.
	/// </summary>
	public string PreprocessExpression(string expression)
	{
		foreach (GdbSession2 session in InnerSessions.OfType<GdbSessionModel>().Select(s => s.Session))
		{
			string command = "macro expand " + expression;
			CommandResult result = session.ExecuteMiCapturingOutput("-interpreter-exec console \"" + command.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
			if (result == null || !result.Succeeded)
				continue;
			const string prefix = "expands to: ";
			foreach (string line in result.ConsoleOutput)
				if (line.StartsWith(prefix))
					return line.Substring(prefix.Length).TrimEnd('\r', '\n');
		}
		return null;
	}

	/// <summary>
	/// A GDB session as one of the model's InnerSessions.
	/// </summary>
	class GdbSessionModel : IInnerDebugSessionModelWithExpressionCompletion
	{
		public readonly GdbSession2 Session;

		public GdbSessionModel(GdbSession2 session)
		{
			Session = session;
		}

		public IBasicCompletionSession TryStartExpressionCompletionSession(ExpressionCompletionSessionRequest request)
		{
			return GdbExpressionCompletionSession.TryStart(Session, request.Text, request.CursorPosition);
		}
	}

	/// <summary>
	/// GDB reads and writes the memory at once (GDB answers nothing while the program runs, so the
	/// reads then come back empty).
	/// </summary>
	class GdbMemoryAccessor : IDebugMemoryAccessor, IPageLoader
	{
		readonly GdbSession2 _Session;

		public GdbMemoryAccessor(GdbSession2 session)
		{
			_Session = session;
		}

		public int MaxRetries => _Session.PrimitiveTypes.PointerSize;

		static ulong GetAddress(ILoadRequest request)
		{
			return (request as ILoadRequest.DwordAddress)?.Address ?? throw new NotSupportedException("Cannot access memory at " + request);
		}

		public IAsyncOperation<MemoryReadResult> ReadMemoryAsync(ILoadRequest address, int size, MemoryRequestKind kind)
		{
			return new CompletedRunningTask<MemoryReadResult>(new MemoryReadResult(_Session.ReadMemory(GetAddress(address), size, out uint bytesRead)));
		}

		public IAsyncOperation<int> WriteMemoryAsync(ILoadRequest address, byte[] data, MemoryRequestKind kind)
		{
			return new CompletedRunningTask<int>(_Session.WriteMemory(GetAddress(address), data, data.Length) ? data.Length : 0);
		}
	}

	class StopModel : IDebugStopModel
	{
		public DebugThread[] Threads { get; private set; }
		public DebugThread CurrentThread { get; set; }
		public event EventHandler<ItemsEventArgs<DebugThread>> ThreadsChanged;

		public void ReplaceThreads(DebugThread[] exited, DebugThread[] started)
		{
			Threads = Threads.Except(exited ?? new DebugThread[0]).Concat(started ?? new DebugThread[0]).ToArray();
			ThreadsChanged?.Invoke(this, new ItemsEventArgs<DebugThread>.ItemsReplacedEventArgs(exited, started));
		}

		public StopModel(DebugThread[] threads, DebugThread currentThread)
		{
			Threads = threads;
			CurrentThread = currentThread;
		}
	}
}
