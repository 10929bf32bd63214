/// <summary>
/// The properties of a project tree node: the object whose public properties the grid shows, the
/// node's name and the grid's caption.
/// </summary>
public class PropertyBag : BrowseNode
{
	public readonly object BrowseObject;
	public readonly string Name;
	public readonly string Title;

	public PropertyBag(object browseObject, string name, string title)
	{
		BrowseObject = browseObject;
		Name = name;
		Title = title;
	}

	/// <summary>
	/// The property pages shown beside the grid, or null for none.
	/// </summary>
	public PropertyPageEntry[] Pages;

	public override ObjectWrapper GetOwner() => new ObjectWrapper { TargetObject = BrowseObject, Name = Name, ClassName = Title };

	public override PropertyPageEntry[] GetPages() => Pages;
}
