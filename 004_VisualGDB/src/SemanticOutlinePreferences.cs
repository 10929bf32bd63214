/// <summary>
/// The user's choices for the outline view while it compares two versions of a file: whether
/// nodes without changes are collapsed, and whether they are hidden.
/// </summary>
public class SemanticOutlinePreferences
{
	public bool CollapseUnchangedItems { get; set; }

	public bool FilterOutUnchangedItems { get; set; }
}
