/// <summary>
/// A source of the session log (GdbLogSink) got another console; the one registered before is
/// gone.
/// </summary>
public class SubsystemChangedArgs
{
	/// <summary>
	/// The new console; null when the source has none now.
	/// </summary>
	public readonly CommandArgs2 Console;

	public SubsystemChangedArgs(CommandArgs2 console)
	{
		Console = console;
	}
}
