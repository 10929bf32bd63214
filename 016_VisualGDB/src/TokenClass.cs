/// <summary>
/// What a token is, as the editor's token types name it (TokenConversions maps each member to the
/// editor's type of the same name); Preprocessor has no editor counterpart and maps to Unknown.
/// </summary>
public enum TokenClass
{
    Unknown = 0,
    Text = 1,
    Keyword = 2,
    Identifier = 3,
    String = 4,
    Literal = 5,
    Operator = 6,
    Delimiter = 7,
    LineComment = 8,
    Comment = 9,
    WhiteSpace = 10,
    Preprocessor = 11,
}
