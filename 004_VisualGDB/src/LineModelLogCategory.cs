/// <summary>
/// Log categories of an editor's line model; f: the list of visible lines was rebuilt.
/// </summary>
public enum LineModelLogCategory
{
	f,
}
