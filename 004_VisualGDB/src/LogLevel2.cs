/// <summary>
/// Flags of a categorized message of the object tree's log.
/// </summary>
[System.Flags]
public enum LogLevel2
{
	None = 0,
}
