namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Launch parameters that name the program being debugged.
	/// </summary>
	public abstract class GDBLaunchParametersWithMainEXE : GDBLaunchParameters
	{
		public string DebuggedProgram;
	}
}
