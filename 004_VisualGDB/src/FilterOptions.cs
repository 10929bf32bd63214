/// <summary>
/// Two marker selection types, each with one shared Instance to reuse.
/// </summary>
public class FilterOptionAll : SelectionInfo
{
	public static readonly FilterOptionAll Instance = new FilterOptionAll();
}

public class FilterOptionNone : SelectionInfo
{
	public static readonly FilterOptionNone Instance = new FilterOptionNone();
}
