/// <summary>
/// How reported children are merged into a node's children: appended, or replacing them.
/// </summary>
public enum UpdateMode
{
	Replace,
	Append,
}
