/// <summary>
/// Marks the make build subsystem among the build subsystems (MakeBuildSubsystem implements it);
/// no file calls a member through it.
/// </summary>
internal interface IDebugTargetPathMapper
{
}
