/*
 * Enums for integration tests: breakpoint actions, ways to resume execution, and time display
 * units.
 */
namespace VisualGDB.Backend.Embedded.IntegrationTests
{
	public enum BreakpointAction
	{
		Delete,
		Enable,
		Disable,
	}

	public enum ResumeExecutionType
	{
		Continue,
		StepInto,
		StepOver,
		StepOut,
	}

	public enum TimeDisplayMode
	{
		Ticks,
		Seconds,
		Percent,
	}
}
