/// <summary>
/// A token of a line: the tokenizer's token code and its columns (End inclusive).
/// </summary>
public struct TokenSpan
{
    public readonly int Token;
    public readonly int Start;
    public readonly int End;

    public TokenSpan(int token, int start, int end)
    {
        Token = token;
        Start = start;
        End = end;
    }

    /// <summary>
    /// The same token kind at another column (a token without a kind re-anchored at the caret).
    /// </summary>
    public TokenSpan At(int column) => new TokenSpan(Token, column, column);
}
