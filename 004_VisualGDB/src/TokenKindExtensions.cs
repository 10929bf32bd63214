/// <summary>
/// Classifies TextKind values. Semicolon and end-of-line terminate, and anything but identifiers,
/// keywords, numbers and strings counts as trivia.
/// </summary>
public static class TokenKindExtensions
{
	public static bool IsTerminator(this TextKind kind)
	{
		return kind == TextKind.Semicolon || kind == TextKind.EndOfLine;
	}

	public static bool IsTrivia(this TextKind kind)
	{
		switch (kind)
		{
			case TextKind.Identifier:
			case TextKind.Keyword:
			case TextKind.Number:
			case TextKind.StringLiteral:
				return false;
			default:
				return true;
		}
	}
}
