using System;

public static class VisualGDBUtils
{
	/// <summary>
	/// The Unix epoch (1 January 1970, UTC), from which gcc and the Unix tools count timestamps.
	/// </summary>
	public static readonly DateTime gccTimestampBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	/// <summary>
	/// The Unix epoch in DateTime ticks (100 ns units since 1 January 0001).
	/// </summary>
	public const long UnixEpochTicks = 621355968000000000L;
}
