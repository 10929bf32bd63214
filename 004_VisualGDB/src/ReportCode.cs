/// <summary>
/// Byte-sized status codes. Timeout (127) and Fatal (128) sit apart from the 0–8 range.
/// </summary>
public enum ReportCode : byte
{
	Unknown = 0,
	Pending = 1,
	Started = 2,
	Running = 3,
	Paused = 4,
	Stopped = 5,
	Failed = 6,
	Cancelled = 7,
	Succeeded = 8,
	Timeout = 127,
	Fatal = 128,
}
