/// <summary>
/// Severity levels whose values rise from Trace at 0 to Critical at 4, so they can be compared
/// numerically.
/// </summary>
public enum Severity
{
	Trace = 0,
	Info = 1,
	Warning = 2,
	Error = 3,
	Critical = 4
}
