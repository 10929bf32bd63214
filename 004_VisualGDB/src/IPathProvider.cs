/// <summary>
/// A tree item that has a location, by which items are grouped into folders.
/// </summary>
public interface IPathProvider
{
	ComponentEntry Location { get; }
}
