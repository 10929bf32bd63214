using ZalmeZa.Editor.Coordinates;

/// <summary>
/// An expression typed in an immediate window, completed as if it stood in the source at the
/// start of the current statement (StatementStart; (-1, -1) when it could not be found, then the
/// start of OriginalLine is used).
/// </summary>
public class ImmediateCompletionData
{
	public string Expression;
	public int OriginalLine;
	public SourceCoordinates StatementStart;
}
