/// <summary>
/// A run of lines hidden by the preprocessor: Delta lines after the end of the previous run, Count
/// lines long.
/// </summary>
public struct SkippedLineRun
{
	public int Delta;
	public int Count;
}
