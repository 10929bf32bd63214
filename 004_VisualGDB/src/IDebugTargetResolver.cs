/// <summary>
/// Marks the CMake build subsystem (EnvironmentService) as one that lets the user pick the program
/// to debug (its members are BuildSubsystemBase's ResolveDebugTarget); no file calls a member
/// through it.
/// </summary>
internal interface IDebugTargetResolver
{
}
