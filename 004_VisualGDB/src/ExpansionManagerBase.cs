/// <summary>
/// Hands out scopes that keep nodes expanded, e.g. the path to filter matches.
/// </summary>
public abstract class ExpansionManagerBase
{
	public abstract IExpansionScope CreateScope(string sourceID = null);
}
