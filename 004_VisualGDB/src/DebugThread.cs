using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// A thread of the debugged program at a stop, as the debugger's tool windows show it: GDB's id
/// and name for it, where it is paused, and its call stack once a view asks for it through
/// RequestedFields.
/// </summary>
public class DebugThread
{
	readonly DebugSessionModel _Model;
	internal readonly GdbSession2 Session;
	AccessFlags _RequestedFields;

	public event EventHandler<ThreadInfoEventArgs> InfoChanged;
	public event EventHandler<ThreadInfoEventArgs> InfoLoaded;

	public ThreadID Id { get; }

	/// <summary>
	/// Null when GDB gave no location for the thread.
	/// </summary>
	public PausedLocation LocationInfo { get; }

	internal DebugThread(DebugSessionModel model, GdbSession2 session, GdbDebugger.ThreadInfo info)
	{
		_Model = model;
		Session = session;
		Id = new ThreadID(info.Id, info.ThreadName ?? info.TargetId);
		if (!string.IsNullOrEmpty(info.Location))
			LocationInfo = new PausedLocation(info.Location);
	}

	/// <summary>
	/// The frames of the thread, innermost first; null until they are requested and loaded, or when
	/// GDB could not list them.
	/// </summary>
	public DebugStackFrame[] CallStack { get; private set; }

	internal bool IsCurrent => _Model.LastStopModel?.CurrentThread == this;

	/// <summary>
	/// What the views showing this thread need loaded: Enabled loads its call stack (once; a stop
	/// makes new threads). Fields are only added by the views.
	/// </summary>
	public AccessFlags RequestedFields
	{
		get => _RequestedFields;
		set
		{
			bool loadFrames = (value & AccessFlags.Enabled) != 0 && (_RequestedFields & AccessFlags.Enabled) == 0;
			_RequestedFields = value;
			if (loadFrames)
				ThreadPool.QueueUserWorkItem(_ => LoadCallStack());
		}
	}

	void LoadCallStack()
	{
		CallStack = Session.GetStackFrames(Id.Number, true, true)?.Select(f => new DebugStackFrame(this, Session, f)).ToArray();
		var args = new ThreadInfoEventArgs(ThreadInfoChangeFlags.CallStack);
		InfoChanged?.Invoke(this, args);
		InfoLoaded?.Invoke(this, args);
	}

	/// <summary>
	/// The frames that the stack view shows, loaded at a stop while the view asks for them
	/// (DebugSessionModel.DebuggerRequests); null until then, or when GDB could not list them.
	/// </summary>
	public DebugStackFrame[] StackFrameLocationsAndFunctionArguments { get; private set; }

	/// <summary>
	/// Why the stack view has no frames of this thread; null while nothing went wrong.
	/// </summary>
	public StatusReport Status { get; private set; }

	/// <summary>
	/// Lists the frames in batches of limits.StackFrameBatchSize (0: all at once), up to
	/// limits.MaxStackFrames (0: no limit); the view gets the frames listed so far after each batch.
	/// </summary>
	internal void LoadStackViewFrames(bool withArguments, bool pastMain, SettingsRoot.Limits limits)
	{
		Session.ExecuteMi("-gdb-set backtrace past-main " + (pastMain ? "on" : "off"));
		var loaded = new List<DebugStackFrame>();
		GdbDebugger.StackFrame2[] frames;
		int count;
		do
		{
			count = limits.StackFrameBatchSize > 0 ? limits.StackFrameBatchSize : -1;
			if (limits.MaxStackFrames > 0)
				count = count == -1 ? limits.MaxStackFrames - loaded.Count : Math.Min(count, limits.MaxStackFrames - loaded.Count);
			frames = Session.GetStackFrames(Id.Number, withArguments, withArguments, count, loaded.Count);
			if (frames == null && loaded.Count > 0)
				break;
			loaded.AddRange(frames?.Select(f => new DebugStackFrame(this, Session, f)) ?? new DebugStackFrame[0]);
			StackFrameLocationsAndFunctionArguments = frames == null ? null : loaded.ToArray();
			Status = frames == null ? new StatusReport(MeldeTia.StatusReportType.Error, "GDB could not list the frames of thread " + Id.UserVisibleID) : null;
			var args = new ThreadInfoEventArgs(ThreadInfoChangeFlags.StackLocationsAndVariables);
			InfoChanged?.Invoke(this, args);
			InfoLoaded?.Invoke(this, args);
		}
		while (frames != null && count != -1 && frames.Length == count && (limits.MaxStackFrames <= 0 || loaded.Count < limits.MaxStackFrames));
	}

	/// <summary>
	/// Makes this thread the one the debugger shows (and GDB evaluates in).
	/// </summary>
	public void Activate()
	{
		_Model.ActivateThread(this);
	}

	internal void ActivateFrame(DebugStackFrame frame, FrameActivationMode mode)
	{
		_Model.ActivateFrame(this, frame, mode);
	}

	public override string ToString()
	{
		return Id.UserVisibleID + " " + Id.Name;
	}

	public struct ThreadID
	{
		/// <summary>
		/// GDB's number of the thread.
		/// </summary>
		public readonly int Number;
		/// <summary>
		/// The thread's name, else the system's id of it (e.g. "Thread 0x7ffff7d85740 (LWP 1234)").
		/// </summary>
		public readonly string Name;

		public ThreadID(int number, string name)
		{
			Number = number;
			Name = name;
		}

		public string UserVisibleID => Number.ToString();
	}

	public class PausedLocation
	{
		/// <summary>
		/// The function (with its library when GDB names one), else the address.
		/// </summary>
		public readonly string Summary;

		public PausedLocation(string summary)
		{
			Summary = summary;
		}
	}
}
