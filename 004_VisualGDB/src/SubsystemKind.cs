/// <summary>
/// The three subsystems of a project (ProjectConfiguration.GetSubsystem, GetSubsystemData and
/// GetSubsystemSettings): the project subsystem (where the sources are and which hosts build and
/// run it), the build subsystem and the debug subsystem.
/// </summary>
public enum SubsystemKind
{
	Project,
	Build,
	Debug,
}
