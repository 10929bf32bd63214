/// <summary>
/// What a project tree node shows in the property grid when it is selected.
/// </summary>
public abstract class BrowseNode
{
	/// <summary>
	/// The object the grid shows, with the name and the class name shown above its properties.
	/// </summary>
	public abstract ObjectWrapper GetOwner();

	/// <summary>
	/// The node's property pages, or null when it has none.
	/// </summary>
	public abstract PropertyPageEntry[] GetPages();
}
