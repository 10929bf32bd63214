using System;

/// <summary>
/// The backtrace of a target names a line of a build script where no statement starts (the file
/// changed since the project was loaded).
/// </summary>
public class StatementNotFoundException : Exception
{
	public readonly string FilePath;

	public StatementNotFoundException(string filePath)
		: base("Cannot find the statement defining the target in " + filePath + ". Reload the project and try again.")
	{
		FilePath = filePath;
	}
}
