/// <summary>
/// Launch choice with Default as 0, then Debug as 1 and Release as 2.
/// </summary>
public enum LaunchMode
{
	Default = 0,
	Debug = 1,
	Release = 2,
}
