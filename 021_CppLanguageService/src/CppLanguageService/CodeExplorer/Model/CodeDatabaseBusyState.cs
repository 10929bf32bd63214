/// <summary>
/// The state of the code-database engine that the globals view shows while it is busy.
/// </summary>
public enum CodeDatabaseBusyState
{
	Idle,
	Busy,
}
