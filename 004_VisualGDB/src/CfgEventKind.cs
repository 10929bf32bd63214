/// <summary>
/// What changed in the configurations that a project offers: a configuration or a platform name
/// came or went (the IDE's configuration provider passes each on to its listeners).
/// </summary>
public enum CfgEventKind
{
	CfgNameAdded,
	CfgNameDeleted,
	PlatformNameAdded,
	PlatformNameDeleted,
}
