/// <summary>
/// Highlight kinds of tree node labels: Normal text, and Highlight for the parts that match the
/// filter text.
/// </summary>
public enum CacheScope
{
	Normal,
	Highlight,
}
