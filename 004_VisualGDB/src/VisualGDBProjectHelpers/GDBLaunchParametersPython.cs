namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// Runs a Python script (DebuggedProgram) under a Python interpreter debugged by GDB.
	/// </summary>
	public class GDBLaunchParametersPython : GDBLaunchParametersNewInstanceBase
	{
		public string PythonExecutable;
		/// <summary>
		/// The interpreter and its symbols as GDB's machine sees them, where they differ from the
		/// target's.
		/// </summary>
		public string PythonExeOnGDBMachine;
		public string PythonSymbolsOnGDBMachine;
		/// <summary>
		/// The directory on the target that the scripts are deployed to.
		/// </summary>
		public string DeployedScriptDirectory;
		public string CoreDumpFile;
		public bool StepAndBreakpointSupport;
		public bool StopAtExceptions;
		public bool StopAtFirstPythonStatement;
	}
}
