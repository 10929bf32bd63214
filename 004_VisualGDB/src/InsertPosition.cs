/// <summary>
/// Where a new statement goes relative to its anchor; without an anchor, Before puts it above the
/// first statement of the file and After below the last one.
/// </summary>
public enum InsertPosition
{
	Before,
	After,
}
