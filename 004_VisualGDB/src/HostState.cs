/// <summary>
/// What a project keeps on one of its targets between model updates: how the target is hosted
/// (a library whose unit tests the project can build) and whether the user enabled it.
/// </summary>
public class HostState
{
	public enum HostStateKind
	{
		Default,
	}

	public HostStateKind Kind;
	public bool Enabled;
}
