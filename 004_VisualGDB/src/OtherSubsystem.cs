/// <summary>
/// A project subsystem whose include directories are never classified as lying under the
/// toolchain directory (ProjectConfiguration's auto-discovered directories keep their plain form).
/// </summary>
internal interface OtherSubsystem : ISubsystem
{
}
