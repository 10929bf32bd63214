/// <summary>
/// A reference that the reference dialog offers by name only (a component of an SDK that no
/// target of the project builds): ticking it adds the name to the target's reference list.
/// </summary>
public class ReferenceKey
{
	public string Name;

	public override string ToString() => Name;
}
