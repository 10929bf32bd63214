/// <summary>
/// A tracepoint's level as its definition names it; a numeric name is compared with the level
/// selected in the event filter.
/// </summary>
public class TracepointLevelName
{
	public readonly string Name;

	public TracepointLevelName(string name)
	{
		Name = name;
	}

	public override string ToString() => Name;
}
