using System;
using VisualGDBExpressions;

namespace VisualGDBExtensibility
{
	/// <summary>
	/// A debug session of a debugger that is not GDB (the CMake script debugger's high-level
	/// protocol, HldpDebugSession): it starts, runs and steps the target, reports its stops and its
	/// end, and makes the breakpoints, code locations and expression evaluators of its frames. The
	/// stack of one thread is its IDebugSession (SelectThread).
	/// </summary>
	public interface ILifecycle
	{
		DebugState State { get; }
		/// <summary>
		/// Null for a session that lists its threads only through GetThreads.
		/// </summary>
		ThreadCollection Threads { get; }
		/// <summary>
		/// Null for a session without registers.
		/// </summary>
		RegisterSet Registers { get; }
		DebugLanguageInfo Language3 { get; }

		event EventHandler<SessionStoppedEventArgs> Stopped;
		/// <summary>
		/// The session has ended; Stopping is true when it ended because it was asked to (Detach).
		/// </summary>
		event EventHandler<SessionEndRequestedEventArgs> SessionStateChanged;
		event EventHandler<OutputEventArgs> OutputReceived;
		event EventHandler<ModuleEventArgs> ModuleLoaded;

		void Start();
		void Continue();
		void Interrupt();
		void Step(StepKind kind, int threadID);
		void Detach(bool resumeTarget);

		ThreadDescriptor[] GetThreads(CommandOptions2 flags);
		IDebugSession SelectThread(int ID);
		ThreadDescription GetThreadInfo();
		IDebugModule[] GetModules();
		void CreateDumpFile(string fileName);

		IBreakpointItem CreateBreakpoint(BreakpointTarget target);
		IAbstractCodeLocation CreateCodeLocation(RawSourceLocation location);
		FrameEvaluator CreateFrameEvaluator(IStackFrame frame);

		/// <summary>
		/// The path of a local file as the debugged target names it.
		/// </summary>
		RawSourceFilePath ToRawSourcePath(string path);
		/// <summary>
		/// The local path of a file that the target names.
		/// </summary>
		string GetPathString(RawSourceFilePath path);
	}
}
