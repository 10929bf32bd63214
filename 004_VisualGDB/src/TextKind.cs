/// <summary>
/// The kind of a piece of C/C++ text. TokenKindExtensions tells terminators and trivia apart.
/// </summary>
public enum TextKind
{
	Identifier,
	Keyword,
	Number,
	StringLiteral,
	Semicolon,
	EndOfLine,
}
