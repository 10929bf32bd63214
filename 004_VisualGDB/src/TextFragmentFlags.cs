/// <summary>
/// The state of a line of an editor view, which the elements of the line share: stale lines are
/// drawn faded, hidden and collapsed ones have no place in the source.
/// </summary>
[System.Flags]
public enum TextFragmentFlags
{
	None = 0,
	Stale = 1,
	Hidden = 2,
	Collapsed = 4
}
