namespace VisualGDB.Interfaces
{
	/// <summary>
	/// Where a build writes the test container of the project it built, and whether the tests run
	/// from it collect coverage reports.
	/// </summary>
	public class TestContainerGenerationContext
	{
		public string OutputFile;
		public bool GenerateCoverageReports;
		public string CoverageReportDirectory;
		public string IntDir;
		public string ProjectDir;
	}
}
