/// <summary>
/// The state of the code-database engine that the globals view shows while it is busy (scrambled name
/// kept as the view names it).
/// </summary>
public enum fa1
{
	Idle,
	Busy,
}
