/*
 * Exception thrown to report a failed build, always with the message "Build failed".
 */
using System;

public class BuildFailedException : Exception
{
	public BuildFailedException() : base("Build failed")
	{
	}
}
