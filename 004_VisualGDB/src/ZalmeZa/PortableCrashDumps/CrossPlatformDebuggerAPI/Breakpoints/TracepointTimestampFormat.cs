namespace ZalmeZa.PortableCrashDumps.CrossPlatformDebuggerAPI.Breakpoints
{
	/// <summary>
	/// How the timeline shows the timestamps of tracepoint events: as the raw ticks that the
	/// target recorded, or as time, converted with the workspace's TicksPerSecond.
	/// </summary>
	public enum TracepointTimestampFormat
	{
		Ticks,
		Seconds,
	}
}
