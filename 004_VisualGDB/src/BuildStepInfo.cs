/// <summary>
/// What a build subsystem is handed before a build of its project runs, so that it can add to
/// that build (CMake's configure step and output parser); Context is the project being built.
/// </summary>
internal class BuildStepInfo
{
	public readonly PathSegments Context;

	public BuildStepInfo(PathSegments context)
	{
		Context = context;
	}
}
