/// <summary>
/// How serious a problem that a project-load check bound is, and what it concerns.
/// </summary>
public enum MessageKind
{
	Warning,
	Configuration,
	ConfigurationCritical,
	Toolchain,
	TestFramework,
	RepairAction,
}
