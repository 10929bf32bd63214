/// <summary>
/// Expanded state that the user chose for the tree node with the given persistent ID.
/// </summary>
public struct StoredExpansion
{
	public string ID;
	public bool IsExpanded;
}
