namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Launch parameters for a program that may be run under a gdbserver on the target.
	/// </summary>
	public abstract class GDBLaunchParametersWithMainEXEAndOptionalGDBServer : GDBLaunchParametersWithMainEXE
	{
		/// <summary>
		/// Null uses the gdbserver of the toolchain.
		/// </summary>
		public string GDBServerOverride;
		public int GDBServerPort = 2000;
	}
}
