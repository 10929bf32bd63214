using System;
using ZalmeZa.Commands;

/// <summary>
/// A dynamic analyzer that runs the debugged program under itself (valgrind's tools) and lets GDB
/// debug it through its own gdbserver: the debug session starts the analyzer's vgdb command in
/// place of a gdbserver, attaches GDB to it once GDB has loaded the program, and lets the program
/// run through it.
/// </summary>
internal interface LocalAnalysisBackend : IDisposable
{
	/// <summary>
	/// Starts the program under the analyzer and returns the vgdb command that GDB's host runs to
	/// reach it.
	/// </summary>
	CommandLineAction CreateVgdbCommand(RemoteHostSettings GDBHost, string pid, string commandPath, string jobCommandLine, ModifiedEnvirionment jobEnv, PathSegments starter);

	/// <summary>
	/// Connects GDB to the analyzer's gdbserver.
	/// </summary>
	void AttachHandlers(GdbSession2 session, PathSegments starter);

	/// <summary>
	/// Lets the program, stopped by the analyzer before its first instruction, run.
	/// </summary>
	void ReadGdbOutput(GdbSession2 session, PathSegments starter);
}
