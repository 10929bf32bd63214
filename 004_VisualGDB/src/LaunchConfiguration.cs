/// <summary>
/// A launch configuration that a project subsystem offers for a configuration
/// (ISubsystem.GetEmptyItems, ProjectConfiguration.GetLaunchConfigurations). Every subsystem here
/// offers none and nothing reads one, so no member of it is known.
/// </summary>
internal class LaunchConfiguration
{
}
