/// <summary>
/// Reads what the code-sense engine parsed from one translation unit.
/// </summary>
public partial class DependencyReader
{
	/// <summary>
	/// What the engine reports for one file: the ranges that the preprocessor skipped (inactive
	/// #if branches) and the tokens that it parsed, both in byte offsets, the errors it found, the
	/// include directories it searched, and the export of the file's entities (read by Document2).
	/// </summary>
	public struct ParseResults
	{
		public OutlineNodeKey[] SkippedRanges;
		public LineStatus[] Tokens;
		public EngineMessage.Diagnostic[] Errors;
		public string[] IncludeDirectories;
		public byte[] EntityData;
	}
}
