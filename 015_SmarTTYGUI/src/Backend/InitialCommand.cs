/*
 * Pairs an initial command string with a flag telling whether it is echoed.
 */
namespace SmarTTY.GUI.Backend
{
    public struct InitialCommand
	{
		public readonly string Command;
		public readonly bool Echo;

		public InitialCommand(string initialCommand, bool echoInitialCommand)
		{
			this.Command = initialCommand;
			this.Echo = echoInitialCommand;
		}
	}
}
