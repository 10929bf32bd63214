namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// User GDB commands: run before the target is selected, after it is, and when the session
	/// ends.
	/// </summary>
	public class GDBStartup
	{
		public string[] GDBPreStartupCommands;
		public string[] GDBStartupCommands;
		public string[] GDBFinalizationCommands;
	}
}
