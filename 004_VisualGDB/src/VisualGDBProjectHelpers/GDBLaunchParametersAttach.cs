namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Attaches GDB to a process that is already running.
	/// </summary>
	public class GDBLaunchParametersAttach : GDBLaunchParametersWithMainEXEAndOptionalGDBServer
	{
		public AutoAttachMode AttachMode;
		public int AutoAttachPID;
	}
}
