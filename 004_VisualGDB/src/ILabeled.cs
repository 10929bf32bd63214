/// <summary>
/// A node with a name that the user edits.
/// </summary>
public interface ILabeled
{
	string Name { get; set; }
}
