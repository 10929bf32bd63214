using System;

/// <summary>
/// The outcome of a FLASH patch request: null Error when it was written.
/// </summary>
public class PatchCompletedEventArgs : EventArgs
{
	public readonly Exception Error;

	public PatchCompletedEventArgs(Exception error)
	{
		Error = error;
	}
}
