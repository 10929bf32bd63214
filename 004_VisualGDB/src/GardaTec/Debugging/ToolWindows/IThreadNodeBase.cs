using ZalmeZa.Debugging;

namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// A row of the thread view: a thread, or a frame of its call stack.
	/// </summary>
	public interface IThreadNodeBase
	{
		/// <summary>
		/// The thread's number as the user sees it; null for a frame.
		/// </summary>
		string ID { get; }
		string Name { get; }
		string LocationText { get; }
		ObservableLineExecutionState SelectionState { get; }
	}
}
