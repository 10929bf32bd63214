/// <summary>
/// The project subsystem of the context, for the commands that must know the kind of project.
/// </summary>
internal partial class PathSegments
{
	/// <summary>
	/// The project subsystem made from the active configuration's settings; null when no plug-in
	/// handles them.
	/// </summary>
	public ISubsystem GetProjectHandler() => ProjectSubsystem;
}
