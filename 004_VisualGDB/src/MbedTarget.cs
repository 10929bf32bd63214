/// <summary>
/// The application of an mbed project as a target of the project tree: the primary target of the
/// code model with the headers mbed's include directories hold, the folder of the board's
/// "TARGET_&lt;name&gt;" sources (null when none or several were found) and the project folder that
/// a cloned board definition goes to.
/// </summary>
internal class MbedTarget : BuildTarget2
{
	public readonly string TargetDirectory;

	public readonly string ProjectDirectory;

	public MbedTarget(ProjectAnalysisResult context, CodeModel2.ItemTreeNode node, string targetDirectory, string projectDirectory)
		: base(context, node)
	{
		TargetDirectory = targetDirectory;
		ProjectDirectory = projectDirectory;
		var buildData = node?.Source as LibraryBuildData;
		if (buildData != null)
		{
			Folder = buildData.BaseFolder;
			HeaderFiles = buildData.HeaderFiles;
		}
	}
}
