/*
 * Two enums: quick-debug target kinds, and modes for activating tool windows.
 */
namespace VisualGDB.Add_In
{
	public enum QuickDebugModeEnum
	{
		Program,
		Python,
		Embedded,
	}

	public enum ToolWindowActivationMode
	{
		Implicit,
		Explicit,
		Delayed,
		EnsureVisible,
	}
}
