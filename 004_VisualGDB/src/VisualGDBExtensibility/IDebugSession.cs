namespace VisualGDBExtensibility
{
	/// <summary>
	/// One thread of a debug session (ILifecycle.SelectThread): its call stack, and moving its next
	/// statement.
	/// </summary>
	public interface IDebugSession
	{
		/// <summary>
		/// The ID of the thread.
		/// </summary>
		int ThreadCount { get; }

		IStackFrame[] GetStackFrames(PermissionFlags2 threadID, int firstFrameIndex, int numFrames, CommandOptions2 executionFlags);
		void SetFrameVariable(int ThreadID, ref uint Frame);
		void SetNextStatement2(ulong argValue, IAbstractCodeLocation argLoc);
		MemoryRange GetMemoryRegion(MemoryRequest request);
	}
}
