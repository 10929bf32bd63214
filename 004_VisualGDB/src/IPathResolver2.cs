/// <summary>
/// Converter-info contract that resolves a subsystem within a project context to a
/// BuildSubsystemBase.
/// </summary>
internal interface IPathResolver2 : IConverterInfo
{
	BuildSubsystemBase Resolve(ProjectContext4 context, ISubsystem subsystem);
}
