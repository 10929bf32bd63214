/// <summary>
/// A line of a source file; a default value (no file) means no location.
/// </summary>
public struct SourceLine
{
	public readonly string FilePath;
	public readonly int LineNumber;

	public SourceLine(string filePath, int lineNumber)
	{
		FilePath = filePath;
		LineNumber = lineNumber;
	}

	public override string ToString()
	{
		return FilePath + ":" + LineNumber;
	}
}
