/// <summary>
/// Log severities in ascending numeric order, so levels compare with &lt; and &gt;.
/// </summary>
public enum LogLevel
{
	Low = 0,
	Normal = 1,
	High = 2,
	Critical = 3,
}
