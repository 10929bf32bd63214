using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The bracket that opens the argument list a signature tip is shown for: where it stands, and
/// the characters that open and close the list.
/// </summary>
public struct BracketInfo
{
	public SourceCoordinates Position;
	public char Open;
	public char Close;
}
