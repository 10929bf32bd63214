/// <summary>
/// Read-only node view with a name, a path, a visibility flag and a parent of address type.
/// </summary>
public interface IProjectNode
{
	string Name { get; }
	ILinearAddress Parent { get; }
	string Path { get; }
	bool IsVisible { get; }
}
