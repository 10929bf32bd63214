/// <summary>
/// Cell of a node's row whose state is asked for.
/// </summary>
public enum CellKind
{
	Default,
}
