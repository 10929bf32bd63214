/// <summary>
/// How the user reviews the changes that the AI makes to a file: block by block, or the whole
/// operation at once (CppBuildErrorTracker.ReportState reports the one chosen).
/// </summary>
public enum ReviewState
{
	PerEditBlock,
	PerOperation,
}
