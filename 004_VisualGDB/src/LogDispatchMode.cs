/// <summary>
/// How a dispatcher delivers a message; Default is the only mode.
/// </summary>
public enum LogDispatchMode
{
	Default,
}
