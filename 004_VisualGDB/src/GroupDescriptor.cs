/// <summary>
/// A keyword that starts a group of values in a statement (PRIVATE in target_sources(app PRIVATE
/// a.c)); the group is a property of the rule under the keyword's name.
/// </summary>
public class GroupDescriptor
{
	public readonly string Name;

	public GroupDescriptor(string name)
	{
		Name = name;
	}

	public override string ToString() => Name;
}
