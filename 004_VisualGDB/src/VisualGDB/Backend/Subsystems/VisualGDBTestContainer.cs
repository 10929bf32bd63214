namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// A .vgdbtestcontainer file: the project whose tests the IDE's test adapter runs, the launch
	/// information the IDE gathered for it, the executable among the project's targets and the
	/// integration test sets to run instead of the program's own tests.
	/// </summary>
	public class VisualGDBTestContainer
	{
		public string SettingsFile;
		public IDELevelProjectInfoForDebugging ExtendedInfo;
		public string[] TestSetFiles;
		public UnitTestTargetInfo Target;
	}
}
