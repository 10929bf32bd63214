using System;

/// <summary>
/// Reads the raw token kind that the editor's tokenizer stores with a token (TokenSpan2.RawType,
/// SourceRangeHelpers.ToTokenType). The raw kind is the number of a Lexer2.TokenType; 0, or a
/// number that names no kind, is Invalid (no token).
/// </summary>
public static class TokenTypeMapper
{
	public static Lexer2.TokenType FromCode(int code)
	{
		Lexer2.TokenType type = (Lexer2.TokenType)code;
		return Enum.IsDefined(typeof(Lexer2.TokenType), type) ? type : Lexer2.TokenType.Invalid;
	}
}
