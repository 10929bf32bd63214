using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

/// <summary>
/// One mbed unit test as a target of the project tree: its full path is the test binary that
/// mbed built for it (what a debug session of the test starts), its name the test's name.
/// </summary>
internal class ProjectFileNode : BuildTarget2
{
	public readonly ProjectEntry3 Test;

	public ProjectFileNode(ProjectAnalysisResult context, ProjectEntry3 test)
		: base(context, test.Node)
	{
		Test = test;
		DisplayName = test.TestCase.Name;
		ImageIndex = ExternalProjectImages.ExternalProjectImageIndex.Test;
	}
}
