using ZalmeZa.Commands;

/// <summary>
/// A step that runs before a build (BuildStepInfo.AddPreBuildStep): the configure command of the
/// project (Context), such as the CMake run that a Ninja build needs first.
/// </summary>
internal class ConfigureBuildStep
{
	public readonly PathSegments Context;
	public readonly CommandLineAction Command;

	public ConfigureBuildStep(PathSegments context, CommandLineAction command)
	{
		Context = context;
		Command = command;
	}
}
