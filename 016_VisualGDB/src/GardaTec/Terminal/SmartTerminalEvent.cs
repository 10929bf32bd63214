namespace GardaTec.Terminal
{
	/// <summary>
	/// What a smart-terminal target tells the subscribers of its TerminalEvent.
	/// </summary>
	public abstract class SmartTerminalEvent
	{
		/// <summary>
		/// The projects of the solution changed: the list of terminal projects is a new one.
		/// </summary>
		public class TerminalProjectsChanged : SmartTerminalEvent
		{
		}
	}
}
