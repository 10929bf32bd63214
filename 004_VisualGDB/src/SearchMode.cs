/// <summary>
/// How a reference search runs: a search that a popup shows also reports the engine's progress
/// (building, caching) while it waits for the results.
/// </summary>
public enum SearchMode
{
	Default,
	ReportProgress,
}
