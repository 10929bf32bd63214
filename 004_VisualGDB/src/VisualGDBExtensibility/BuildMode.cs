namespace VisualGDBExtensibility
{
	/// <summary>
	/// What the command-line program does with a project. The values 6 to 11 are the steps that
	/// MSBuild runs (VisualGdbBuildRunner.IsInlineMode); they may be handed to a running IDE.
	/// </summary>
	public enum BuildMode
	{
		BuildOnly = 0,
		RebuildOnly = 1,
		CleanOnly = 2,
		BuildAndDebug = 3,
		RunUnitTests = 4,
		TraceProjectRun = 5,
		MSBuild = 6,
		MSBuildClean = 7,
		PreBuild = 8,
		PostBuild = 9,
		RegenerateCMake = 12,
		ResourceHeader = 13,
	}
}
