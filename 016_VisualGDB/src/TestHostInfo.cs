using BSPEngine;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// A test run that the test executor in the test host asked for over the reporting pipe: the
/// test container (.vgdbtestcontainer, the first line of the request) with the project's launch
/// information and settings file, and the tests to run (the other lines; "*" for all). The results
/// go back over Stream.
/// </summary>
internal class TestHostInfo
{
	public readonly PipeConnection Stream;
	public readonly string TestContainerFile;
	public readonly string[] TestIDs;
	public readonly IDELevelProjectInfoForDebugging LaunchOptions;
	public readonly string CookedSettingsFile;

	public TestHostInfo(PipeConnection stream, string testContainerFile, string[] testIDs)
	{
		Stream = stream;
		TestContainerFile = testContainerFile;
		TestIDs = testIDs;
		var container = XmlTools.LoadObject<VisualGDBTestContainer>(testContainerFile, AppHost.TestContainerSerializer);
		LaunchOptions = container.ExtendedInfo;
		CookedSettingsFile = container.SettingsFile;
	}
}
