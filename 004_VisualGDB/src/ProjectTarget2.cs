/// <summary>
/// A target that a project subsystem lists for a configuration (ISubsystem.GetEmptyDescriptors,
/// ProjectConfiguration.GetProjectTargets). Every subsystem here lists none and nothing reads one,
/// so no member of it is known.
/// </summary>
internal class ProjectTarget2
{
}
