namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// Edits the memory that a memory viewer shows, through the debugger whose session reads it
	/// (DebugSessionModel.MemoryManager).
	/// </summary>
	public class DebugMemoryEditingController
	{
		public readonly DebugSessionModel Debugger;

		public DebugMemoryEditingController(DebugSessionModel debugger)
		{
			Debugger = debugger;
		}
	}
}
