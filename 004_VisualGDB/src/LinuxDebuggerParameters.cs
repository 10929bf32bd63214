/// <summary>
/// The settings of the Linux debugger (LinuxDebugger.xml).
/// </summary>
public class LinuxDebuggerParameters
{
	/// <summary>
	/// How GDB keeps other threads from running while one steps.
	/// </summary>
	public StepOverInterruptsContext SchedulerLockingCommands;
}
