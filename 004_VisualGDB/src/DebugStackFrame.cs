using System.ComponentModel;
using System.Linq;
using VisualGDBExtensibility;
using ZalmeZa.Debugging;

/// <summary>
/// A frame of a thread's call stack at a stop, as the debugger's tool windows show it.
/// </summary>
public class DebugStackFrame : INotifyPropertyChanged
{
	readonly DebugThread _Thread;

	public string FunctionName { get; }

	/// <summary>
	/// GDB's level of the frame: 0 is the innermost.
	/// </summary>
	public int Level { get; }

	/// <summary>
	/// The details that the call stack view shows of this frame while it is on screen.
	/// </summary>
	public FrameDetailFlags DisplayFlags { get; set; }

	/// <summary>
	/// The frame's source file and zero-based line; not valid when GDB knows no source for it.
	/// </summary>
	public FileAndLine File { get; }

	/// <summary>
	/// The frame as the call stack lists it: its function (with the library that holds it, else
	/// its address) and arguments, then its line: "worker(arg = 0x7) Line 7".
	/// </summary>
	public string Description { get; }

	/// <summary>
	/// The language of the frame's source as the IDE names it (GDB debugs C and C++ here); null for
	/// a frame without source.
	/// </summary>
	public string LanguageID => File.IsValid ? "C++" : null;

	ObservableLineExecutionState _SelectionState;

	/// <summary>
	/// How the views mark the frame: the innermost frame is Current in the current thread and
	/// OtherThread in the others; a frame selected further out is SelectedParent.
	/// </summary>
	public ObservableLineExecutionState SelectionState
	{
		get => _SelectionState;
		internal set
		{
			if (_SelectionState == value)
				return;
			_SelectionState = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectionState)));
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;

	internal DebugStackFrame(DebugThread thread, GdbDebugger session, GdbDebugger.StackFrame2 frame)
	{
		_Thread = thread;
		FunctionName = frame.FunctionName;
		Level = frame.Level;
		if (Level == 0)
			_SelectionState = thread.IsCurrent ? ObservableLineExecutionState.Current : ObservableLineExecutionState.OtherThread;
		if (frame.FullName != null && frame.LineNumber > 0)
			File = new FileAndLine(frame.FullName, frame.LineNumber - 1);

		string description = session.FormatLocation(frame.Address, frame.FunctionName, frame.Library);
		if (frame.FunctionName != null)
			description += "(" + string.Join(", ", (frame.Arguments ?? new System.Collections.Generic.List<GdbDebugger.StackFrame2.FrameArgument>()).Select(a => a.Value == null ? a.Name : a.Name + " = " + a.Value)) + ")";
		if (File.IsValid)
			description += " Line " + frame.LineNumber;
		Description = description;
	}

	/// <summary>
	/// Selects the frame (and its thread) in GDB and has the IDE show its source or instructions
	/// as the mode says.
	/// </summary>
	public void EnsureLocation(FrameActivationMode mode)
	{
		_Thread.ActivateFrame(this, mode);
	}

	public override string ToString()
	{
		return Description;
	}
}
