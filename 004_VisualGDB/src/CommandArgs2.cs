using System;

/// <summary>
/// A program running in a console that the user can see: a local console tool, a remote piped
/// process or a connection to a debug server. Callers read its output so far, stop it and send it
/// input.
/// </summary>
public interface CommandArgs2 : IDisposable
{
	bool IsRunning { get; }

	/// <summary>
	/// All output the program has printed so far.
	/// </summary>
	string AllText { get; }

	void TerminateProgram();

	/// <summary>
	/// Sends Ctrl+C (or its equivalent); false when the program cannot take a break.
	/// </summary>
	bool SendBreak();

	void SendText(string text);

	/// <summary>
	/// The listener gets the output printed from now on, and the end of the program.
	/// </summary>
	void AddListener(ITestSession listener);

	void RemoveListener(ITestSession listener);
}
