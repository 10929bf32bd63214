/// <summary>
/// How a debug session keeps interrupts (or other threads) from running while the user steps,
/// and the label of the option that turns it on.
/// </summary>
public class StepOverInterruptsContext
{
	public string Label;
}
