/// <summary>
/// One token of a line as a language service's tokenizer reports it; TokenConversions turns it
/// into the editor's token. EndIndex is inclusive. Color indexes the service's colourable items
/// (1 is the first item); Token is the tokenizer's own token code and State the line state after
/// the token.
/// </summary>
public struct NativeTokenInfo
{
    public int StartIndex;
    public int EndIndex;
    public uint Color;
    public TokenClass Type;
    public CommandStatus Trigger;
    public int Token;
    public int State;
}
