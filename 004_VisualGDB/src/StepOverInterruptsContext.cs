/// <summary>
/// How a debug session keeps interrupts (or other threads) from running while the user steps,
/// and the label of the option that turns it on.
/// </summary>
public class StepOverInterruptsContext
{
	public string Label;

	/// <summary>
	/// The GDB command that turns the option on (for Linux, "set scheduler-locking step").
	/// </summary>
	public string EnableCommand;

	/// <summary>
	/// The GDB command that turns it off again.
	/// </summary>
	public string DisableCommand;
}
