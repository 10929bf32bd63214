/// <summary>
/// What happened to the configuration (or, for the Platform kinds, the platform) that a
/// SourceEventArgs names.
/// </summary>
public enum EventOwner
{
	Added,
	Removed,
	PlatformAdded,
	PlatformRemoved,
}
