using ZalmeZa.Editor.Coordinates;

/// <summary>
/// An open source document as code actions read it: its text, the tokens of its lines and the
/// mapping between coordinates and character offsets.
/// </summary>
public interface ISourceDocument : ITextSource
{
	/// <summary>
	/// The token at a position; a negative column asks for the line's last token with an empty span.
	/// </summary>
	TokenSpan GetTokenInfo(SourceCoordinates position);

	/// <summary>
	/// The character offset of a position from the start of the document.
	/// </summary>
	int GetPositionOf(SourceCoordinates position);

	/// <summary>
	/// The position of a character offset from the start of the document.
	/// </summary>
	SourceCoordinates GetCoordinates(int offset);
}
