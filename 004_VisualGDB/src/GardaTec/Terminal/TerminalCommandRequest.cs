namespace GardaTec.Terminal
{
	/// <summary>
	/// What the smart terminal asks its target to start (ISmartTerminalTarget.StartCommand): the
	/// command and the size of the terminal that shows it.
	/// </summary>
	public class TerminalCommandRequest
	{
		public readonly TerminalProcessRequest ProcessRequest;
		public readonly TerminalDimensions TerminalSize;

		public TerminalCommandRequest(TerminalProcessRequest processRequest, TerminalDimensions terminalSize)
		{
			ProcessRequest = processRequest;
			TerminalSize = terminalSize;
		}
	}
}
