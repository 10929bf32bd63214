namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Starts a new instance of the debugged program under GDB.
	/// </summary>
	public class GDBLaunchParametersNewInstance : GDBLaunchParametersNewInstanceBase
	{
	}
}
