/// <summary>
/// Base of the actions that a build subsystem runs for a project (build, clean, launch): the
/// project context they run in, whose hosts, variables and output they use.
/// </summary>
internal abstract class BuildActionBase
{
	protected readonly PathSegments currentEnvironment;

	protected BuildActionBase(PathSegments context)
	{
		currentEnvironment = context;
	}
}
