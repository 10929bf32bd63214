namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Launch parameters that start a new instance of the program.
	/// </summary>
	public abstract class GDBLaunchParametersNewInstanceBase : GDBLaunchParametersWithMainEXEAndOptionalGDBServer
	{
		public string ProgramArguments;
		public string WorkingDirectory;
		/// <summary>
		/// The program's environment changes in the single-string form of ModifiedEnvirionment.
		/// </summary>
		public string ProgramEnvironment;
	}
}
