using ZalmeZa.Editor.Coordinates;

/// <summary>
/// What a parse request reads: the file, its text, the caret and the token at the caret.
/// IsMatching is set when the request also asks for brace matching.
/// </summary>
public class ParseInputData
{
    public readonly string FileName;
    public readonly string Text;
    public readonly SourceCoordinates Caret;
    public readonly TokenSpan Token;
    public readonly bool IsMatching;

    public ParseInputData(string fileName, string text, SourceCoordinates caret, TokenSpan token, bool isMatching)
    {
        FileName = fileName;
        Text = text;
        Caret = caret;
        Token = token;
        IsMatching = isMatching;
    }
}
