/// <summary>
/// Reads what the code-sense engine parsed from one translation unit.
/// </summary>
public partial class DependencyReader
{
	/// <summary>
	/// What the engine reports for one file: the ranges that the preprocessor skipped (inactive
	/// #if branches) and the tokens that it parsed, both in byte offsets.
	/// </summary>
	public struct ParseResults
	{
		public OutlineNodeKey[] SkippedRanges;
		public LineStatus[] Tokens;
	}
}
