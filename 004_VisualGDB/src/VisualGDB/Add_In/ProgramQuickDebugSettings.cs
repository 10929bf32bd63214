using VisualGDBProjectHelpers;
using ZalmeZa.Commands;

namespace VisualGDB.Add_In
{
	/// <summary>
	/// A Quick Debug preset for a program run under GDB on this machine or on a remote host, or a
	/// core dump of it; with CrossSettings, GDB runs here on a local copy of the remote program.
	/// </summary>
	public class ProgramQuickDebugSettings : QuickDebugSettingsBase
	{
		/// <summary>
		/// The program, its arguments, working directory and environment; null to start GDB alone.
		/// </summary>
		public CommandLineAction DebuggedProgram;
		/// <summary>
		/// The host that runs the program; not valid for this machine.
		/// </summary>
		public RemoteHostSettings RemoteHost;
		/// <summary>
		/// The local toolchain (used only when there is no remote host).
		/// </summary>
		public BSPEngine.ToolchainKey ToolchainID;
		/// <summary>
		/// The GDB to use on the remote host instead of the default toolchain's.
		/// </summary>
		public string GDBBinaryOverride;
		public string CoreDumpFile;
		public SourceDirMapping SourceDirMappings;
		public bool RunGDBUnderSudo;
		public bool GenerateCtrlBreakInsteadOfCtrlC;
		/// <summary>
		/// Set to debug a Python script instead of a native program.
		/// </summary>
		public PythonDebugSettings PythonSettings;
		public CrossDebugSettings CrossSettings;

		public class PythonDebugSettings
		{
			public string PythonExecutable;
			public string PythonExeOnGDBMachine;
			public string PythonSymbolsOnGDBMachine;
			public bool StepAndBreakpointSupport;
			public bool StopAtExceptions;
			public bool StopAtFirstStatement;
		}

		public class CrossDebugSettings
		{
			/// <summary>
			/// The copy of the remote program on this machine that GDB loads.
			/// </summary>
			public string LocalProgramCopy;
		}
	}
}
