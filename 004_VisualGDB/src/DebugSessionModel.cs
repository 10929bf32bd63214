using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// The IDE's model of the debugger that its tool windows follow: the GDB sessions running under it
/// (InnerSessions), the state of the program at its last stop (LastStopModel) and the context
/// events. DebugContextEvent reports Empty2 when a stop produced a new stop model, FlagChanged(true)
/// when another thread was activated, and Cleared when the program resumes or its session ends.
/// </summary>
public class DebugSessionModel
{
	readonly object _Lock = new object();
	readonly List<GdbSession2> _Sessions = new List<GdbSession2>();
	StopModel _LastStop;

	public event EventHandler<FlagEventArgs> DebugContextEvent;

	public object[] InnerSessions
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

	public void Attach(GdbSession2 session)
	{
		lock (_Lock)
			_Sessions.Add(session);
		session.StopReceived += Session_StopReceived;
		session.CommandSending += Session_CommandSending;
		session.SessionEnded += Session_SessionEnded;
	}

	void Session_StopReceived(ResponseSession session, ItemEventArgs stop)
	{
		// The threads are listed through GDB, which cannot answer on the thread that reports the
		// stop.
		ThreadPool.QueueUserWorkItem(_ => ReportStop((GdbSession2)session, stop));
	}

	void ReportStop(GdbSession2 session, ItemEventArgs stop)
	{
		if (stop.Reason == GDBController.KnownStopReason.Exited)
		{
			_LastStop = null;
			DebugContextEvent?.Invoke(this, new FlagEventArgs.Cleared());
			return;
		}

		DebugThread[] threads = session.GetThreads()?.Select(t => new DebugThread(this, session, t)).ToArray();
		_LastStop = new StopModel(threads, threads?.FirstOrDefault(t => t.Id.Number == stop.ThreadId) ?? threads?.FirstOrDefault());
		DebugContextEvent?.Invoke(this, new FlagEventArgs.Empty2());
	}

	void Session_CommandSending(ResponseSession session, ExecutionState2 state)
	{
		DebugContextEvent?.Invoke(this, new FlagEventArgs.Cleared());
	}

	void Session_SessionEnded(ResponseSession session)
	{
		GdbSession2 gdb = (GdbSession2)session;
		gdb.StopReceived -= Session_StopReceived;
		gdb.CommandSending -= Session_CommandSending;
		gdb.SessionEnded -= Session_SessionEnded;
		lock (_Lock)
			_Sessions.Remove(gdb);
		_LastStop = null;
		DebugContextEvent?.Invoke(this, new FlagEventArgs.Cleared());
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
		DebugContextEvent?.Invoke(this, new FlagEventArgs.FlagChanged(true));
	}

	/// <summary>
	/// Translates an expression typed in the IDE into what the debugger evaluates: GDB expands the
	/// preprocessor macros in it as they are defined at the current location (the program carries
	/// them when built with -g3). Null when no session translated it.
	/// </summary>
	public string d(string expression)
	{
		foreach (GdbSession2 session in InnerSessions)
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

	class StopModel : IDebugStopModel
	{
		public DebugThread[] Threads { get; }
		public DebugThread CurrentThread { get; set; }

		public StopModel(DebugThread[] threads, DebugThread currentThread)
		{
			Threads = threads;
			CurrentThread = currentThread;
		}
	}
}
