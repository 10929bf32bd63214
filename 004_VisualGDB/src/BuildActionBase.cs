/// <summary>
/// Base of the actions that a build subsystem runs for a project (build, clean, launch): the
/// project context they run in, whose hosts, variables and output they use.
/// </summary>
internal abstract class BuildActionBase
{
	protected readonly PathSegments currentEnvironment;

	/// <summary>
	/// The project context that the action runs in (the launch sessions read it under this name).
	/// </summary>
	protected PathSegments Context => currentEnvironment;

	protected BuildActionBase(PathSegments context)
	{
		currentEnvironment = context;
	}
}
