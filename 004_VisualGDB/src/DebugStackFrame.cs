using System.Linq;
using VisualGDBExtensibility;

/// <summary>
/// A frame of a thread's call stack at a stop, as the debugger's tool windows show it.
/// </summary>
public class DebugStackFrame
{
	public string FunctionName { get; }

	/// <summary>
	/// The frame's source file and zero-based line; not valid when GDB knows no source for it.
	/// </summary>
	public FileAndLine File { get; }

	/// <summary>
	/// The frame as the call stack lists it: its function (with the library that holds it, else
	/// its address) and arguments, then its line: "worker(arg = 0x7) Line 7".
	/// </summary>
	public string Description { get; }

	internal DebugStackFrame(GdbDebugger session, GdbDebugger.StackFrame2 frame)
	{
		FunctionName = frame.FunctionName;
		if (frame.FullName != null && frame.LineNumber > 0)
			File = new FileAndLine(frame.FullName, frame.LineNumber - 1);

		string description = session.FormatLocation(frame.Address, frame.FunctionName, frame.Library);
		if (frame.FunctionName != null)
			description += "(" + string.Join(", ", (frame.Arguments ?? new System.Collections.Generic.List<GdbDebugger.StackFrame2.FrameArgument>()).Select(a => a.Value == null ? a.Name : a.Name + " = " + a.Value)) + ")";
		if (File.IsValid)
			description += " Line " + frame.LineNumber;
		Description = description;
	}

	public override string ToString()
	{
		return Description;
	}
}
