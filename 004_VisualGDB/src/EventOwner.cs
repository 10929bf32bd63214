/// <summary>
/// What happened to the configuration that a SourceEventArgs names.
/// </summary>
public enum EventOwner
{
	Added,
	Removed,
}
