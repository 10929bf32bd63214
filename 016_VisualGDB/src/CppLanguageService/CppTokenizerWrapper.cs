using System.Collections.Generic;
using CppEngine;

/// <summary>
/// The C/C++ editor's line tokenizer: the lines of a file (or a watch expression) lexed as C/C++
/// with the engine's lexer settings, each token with the colour of the language service's
/// colourable item for its kind (CppTokenColor) and the editor's token class. The state carries a
/// block comment or a continued literal over to the next line of the same file; a watch
/// expression starts from a clean state.
/// </summary>
public class CppTokenizerWrapper
{
	readonly Lexer _Lexer;

	public CppTokenizerWrapper(ITokenizationService service)
	{
		_Lexer = new Lexer(service?.GetLexerSettings(), true);
	}

	/// <summary>
	/// Tokenizes the request's line. The tokens go to output when one is given (else to a list of
	/// their own); with autoGenerateTokenSpans the gaps between tokens come out as plain text
	/// tokens, so that the tokens cover the whole line.
	/// </summary>
	public TokenizedLine Tokenize(TokenizationRequest request, ref int state, ICollection<NativeTokenInfo> output = null, bool autoGenerateTokenSpans = false)
	{
		var tokens = output ?? new List<NativeTokenInfo>();
		string text = request.SourceString ?? "";
		var lexerState = (request.Flags & TokenizationRequestFlags.WatchWindowMode) != 0 ? Lexer2.TokenType.Whitespace : (Lexer2.TokenType)state;

		int end = 0;
		foreach (var token in _Lexer.Tokenize(text, ref lexerState, 0) ?? new Lexer2.Token[0])
		{
			if (autoGenerateTokenSpans && token.Start > end)
				tokens.Add(MakeToken(end, token.Start, 0, TokenClass.WhiteSpace, Lexer2.TokenType.Whitespace, lexerState));
			tokens.Add(MakeToken(token.Start, token.End, ColorOf(token, text), ClassOf(token, text), token.Type, lexerState));
			end = token.End;
		}
		if (autoGenerateTokenSpans && text.Length > end)
			tokens.Add(MakeToken(end, text.Length, 0, TokenClass.WhiteSpace, Lexer2.TokenType.Whitespace, lexerState));

		state = (int)lexerState;
		return new TokenizedLine(tokens, state);
	}

	static NativeTokenInfo MakeToken(int start, int end, CppTokenColor color, TokenClass type, Lexer2.TokenType token, Lexer2.TokenType state)
	{
		return new NativeTokenInfo { StartIndex = start, EndIndex = end - 1, Color = (uint)color, Type = type, Token = (int)token, State = (int)state };
	}

	static bool IsNumber(Lexer2.Token token, string text) => token.Length > 0 && char.IsDigit(text[token.Start]);

	static CppTokenColor ColorOf(Lexer2.Token token, string text)
	{
		switch (token.Type)
		{
			case Lexer2.TokenType.Comment:
				return CppTokenColor.Comment;
			case Lexer2.TokenType.Identifier:
				return IsNumber(token, text) ? CppTokenColor.Number : CppTokenColor.Identifier;
			case Lexer2.TokenType.Keyword:
				return CppTokenColor.Keyword;
			case Lexer2.TokenType.PreprocessorMacro:
				return CppTokenColor.Macro;
			case Lexer2.TokenType.PreprocessorDirective:
				return CppTokenColor.PreprocessorKeyword;
			case Lexer2.TokenType.IncludeDirectiveArgument:
			case Lexer2.TokenType.StringLiteral:
			case Lexer2.TokenType.CharacterLiteral:
				return CppTokenColor.String;
			case Lexer2.TokenType.Operator:
			case Lexer2.TokenType.Bracket:
				return CppTokenColor.Operator;
			default:
				return 0;
		}
	}

	static TokenClass ClassOf(Lexer2.Token token, string text)
	{
		switch (token.Type)
		{
			case Lexer2.TokenType.Comment:
				return TokenClass.Comment;
			case Lexer2.TokenType.Identifier:
				return IsNumber(token, text) ? TokenClass.Literal : TokenClass.Identifier;
			case Lexer2.TokenType.PreprocessorMacro:
				return TokenClass.Identifier;
			case Lexer2.TokenType.Keyword:
				return TokenClass.Keyword;
			case Lexer2.TokenType.PreprocessorDirective:
				return TokenClass.Preprocessor;
			case Lexer2.TokenType.IncludeDirectiveArgument:
			case Lexer2.TokenType.StringLiteral:
			case Lexer2.TokenType.CharacterLiteral:
				return TokenClass.String;
			case Lexer2.TokenType.Operator:
				return TokenClass.Operator;
			case Lexer2.TokenType.Bracket:
				return TokenClass.Delimiter;
			default:
				return TokenClass.Unknown;
		}
	}
}
