using System.Collections.Generic;

/// <summary>
/// What a build subsystem is handed before a build of its project runs, so that it can add to
/// that build (CMake's configure step and output parser); Context is the project being built.
/// </summary>
internal class BuildStepInfo
{
	public readonly PathSegments Context;

	/// <summary>
	/// The steps that run before the build itself, in the order they were added.
	/// </summary>
	public readonly List<ConfigureBuildStep> PreBuildSteps = new List<ConfigureBuildStep>();

	/// <summary>
	/// The parsers that read the build's output, besides the toolchain's own.
	/// </summary>
	public readonly List<BuildMessageParserBase> Parsers = new List<BuildMessageParserBase>();

	public BuildStepInfo(PathSegments context)
	{
		Context = context;
	}

	public void AddPreBuildStep(ConfigureBuildStep step)
	{
		PreBuildSteps.Add(step);
	}

	public void AddParser(BuildMessageParserBase parser)
	{
		Parsers.Add(parser);
	}
}
