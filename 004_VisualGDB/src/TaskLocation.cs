using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Where a task stands in a source file; ProjectCodeSense.ApplyIncludeRanges widens Range to the
/// token under its start.
/// </summary>
public struct TaskLocation
{
	public DocumentPath File;
	public SourceRange Range;
}
