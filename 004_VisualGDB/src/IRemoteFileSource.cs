using System;
using System.Collections.Generic;

/// <summary>
/// A command started on a target whose output is collected: the caller can send it input lines,
/// wait for it to end and then read its exit code and output.
/// </summary>
public interface IRemoteFileSource : IDisposable
{
	int ExitCode { get; }
	/// <summary>
	/// Waits for the command to end; false when the timeout (in milliseconds, -1: none) passed
	/// first.
	/// </summary>
	bool Accept(int timeout);
	List<string> Lines { get; }
	/// <summary>
	/// The error output of the command.
	/// </summary>
	string Output { get; }
	/// <summary>
	/// Sends one line to the command's input.
	/// </summary>
	void Append(string line);
}
