public enum TokenKind
{
	Unknown = 0,
	Identifier = 1,
	Number = 2,
	StringLiteral = 3,
	CharLiteral = 4,
	Keyword = 5,
	Operator = 6,
	Comma = 7,
	LeftParen = 8,
	RightParen = 9,
	LeftBracket = 10,
	RightBracket = 11,
	LeftBrace = 12,
	RightBrace = 13,
	Semicolon = 14,
	Colon = 15,
	Dot = 16,
	Arrow = 17,
	Question = 18,
	Tilde = 19,
	Hash = 20,
	Ampersand = 21,
	Pipe = 22,
	Caret = 23,
	Percent = 24,
	Bang = 25,
	Equals = 26,
	Less = 27,
	Greater = 28,
	Plus = 29,
	Minus = 30,
	/// <summary>
	/// Asterisk and Slash have distinct values, 31 and 32; comparing by value tells
	/// these two apart.
	/// </summary>
	Asterisk = 31,
	Slash = 32,
	Backslash = 33,
	/// <summary>
	/// Symbol kinds of the Code Explorer (ILanguageEntityItem.TokenType): no kind, a function, a
	/// variable, a built-in symbol.
	/// </summary>
	None = Unknown,
	Function = 34,
	Variable = 35,
	BuiltIn = 36,
}
