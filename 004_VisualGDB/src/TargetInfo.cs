/// <summary>
/// The build target that a build log context belongs to, as a host resolves it for navigation
/// to the target's files.
/// </summary>
public class TargetInfo
{
}
