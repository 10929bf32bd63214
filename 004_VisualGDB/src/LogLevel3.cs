/// <summary>
/// Members are numbered 1 to 6 with no zero member, so default(LogLevel3) matches no named level.
/// </summary>
public enum LogLevel3
{
	Low = 1,
	Medium = 2,
	High = 3,
	Critical = 4,
	Debug = 5,
	Trace = 6,
}
