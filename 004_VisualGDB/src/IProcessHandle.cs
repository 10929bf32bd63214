using System;

/// <summary>
/// A started program that its starter can stop, wait for and finish reading (the smart terminal's
/// remote commands: <see cref="PseudoTerminal"/>).
/// </summary>
public interface IProcessHandle : IDisposable
{
	/// <summary>
	/// Stops the program if it still runs.
	/// </summary>
	void Terminate();

	/// <summary>
	/// Waits up to timeout milliseconds (-1: without end); false when the program still runs.
	/// </summary>
	bool WaitForExit(int timeout);

	/// <summary>
	/// Lets the last output of an ended program reach the output stream, after which its exit code
	/// can be read.
	/// </summary>
	void FlushOutput();
}
