namespace VisualGDB
{
	/// <summary>
	/// The project's settings for coded tracepoints (VisualGDBProjectSettings2.CodedTracepoints):
	/// the directories, beside the project's own sources, whose files are scanned for them. A
	/// relative directory is relative to the project directory.
	/// </summary>
	public class CodedTracepointSettings
	{
		public string[] ExtraDirectoriesToScan;
	}
}
