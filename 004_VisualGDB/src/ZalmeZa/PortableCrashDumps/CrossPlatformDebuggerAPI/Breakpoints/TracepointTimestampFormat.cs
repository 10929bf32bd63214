namespace ZalmeZa.PortableCrashDumps.CrossPlatformDebuggerAPI.Breakpoints
{
	/// <summary>
	/// How the timeline shows the timestamps of tracepoint events (the comments tool window keeps
	/// one; no caller names a format yet).
	/// </summary>
	public enum TracepointTimestampFormat
	{
	}
}
