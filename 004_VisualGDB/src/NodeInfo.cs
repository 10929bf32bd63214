using VisualGDBExpressions;

/// <summary>
/// The recorded debug state: the program's stop with its threads and frames, and the expressions
/// recorded for a thread's frame.
/// </summary>
public static class NodeInfo
{
	public class ExecutionState
	{
		/// <summary>
		/// False while the program runs, so there is no current stop to describe.
		/// </summary>
		public bool IsStopped;
		public string StopReason;
		public ThreadDetails[] Threads;
		public int StoppedThreadIndex;
	}

	public class ThreadDetails
	{
		public string Name;
		public FrameDetails[] Frames;
	}

	public class FrameDetails
	{
		public string Function;
		/// <summary>
		/// The debugger's file ID, or an encoded DocumentResolver index once the frame is rebound.
		/// </summary>
		public int File;
		/// <summary>
		/// Zero-based line.
		/// </summary>
		public int Line;
	}

	public class NodeDescriptor
	{
		public int ThreadIndex;
		public int FrameIndex;
		public ExpressionNode Root;
	}

	public class ExpressionNode
	{
		public string Name;
		public LocateQuery Location;
		public string DisplayText;
		public ExpressionNode[] Children;

		/// <summary>
		/// The value as it was shown when it was recorded.
		/// </summary>
		public string Format(ValueFormattingOptions options) => DisplayText;
	}
}
