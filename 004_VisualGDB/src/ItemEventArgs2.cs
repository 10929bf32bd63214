using System;

/// <summary>
/// Raised when a running test reports a failure. The program is held at the stop described by
/// Hold; a handler that wants the failure shown as a stop sets StopProgram.
/// </summary>
public class ItemEventArgs2 : EventArgs
{
	public CompletionHandle Hold;
	public bool StopProgram;
	/// <summary>
	/// The code that the test reported with the failure, or 0 when there is none.
	/// </summary>
	public int ErrorCode;
}
