namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// A row of the thread view that is a frame of a thread's call stack.
	/// </summary>
	public interface IThreadFrameNode : IThreadNodeBase
	{
		PresentableStackFrameWrapper Frame { get; }
	}
}
