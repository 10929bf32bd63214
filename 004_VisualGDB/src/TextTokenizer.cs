/*
 * Splits one line of text into typed spans, each given by start and end offsets into the line. A
 * 256-entry table gives each character a default kind. Tokenize walks the line and keeps a current
 * kind that quotes, \" escapes, # comments and #[[ bracket comments can hold open. It emits a span
 * whenever the kind changes or a break is forced. Through the ref parameter it passes the
 * still-open kind to the next line's call. SplitVariables then cuts one span into $ and ${...}
 * pieces, and Token.GetText recovers a span's text.
 */
using System;
using System.Collections.Generic;

public class TextTokenizer
{
	public enum TokenKind
	{
		Plain = 0,
		Unquoted = 1,
		Separator = 2,
		Paren = 3,
		SingleQuoted = 4,
		DoubleQuoted = 5,
		Escape2 = 6,
		Comment = 7,
		BracketOpen = 8,
		BracketClose = 9,
		Variable = 10,
		QuotedVariable = 11,
	};

	public static bool IsWordChar(char c)
	{
		return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_';
	}

	private const int asciiTableSize = 255;
	private TokenKind[] asciiTable;

	public TextTokenizer()
	{
		// Every character starts as Unquoted. Whitespace becomes Plain, and Plain spans are never
		// emitted.
		asciiTable = new TokenKind[asciiTableSize + 1];
		for (int i = 0; i < asciiTable.Length; i++)
			asciiTable[i] = TokenKind.Unquoted;

		asciiTable[' '] = asciiTable['\t'] = asciiTable['\r'] = asciiTable['\n'] = TokenKind.Plain;

		foreach (char c in "|,")
			asciiTable[c] = TokenKind.Separator;

		foreach (char c in "()[]<>")
			asciiTable[c] = TokenKind.Paren;

		asciiTable['\"'] = TokenKind.DoubleQuoted;
		asciiTable['\''] = TokenKind.SingleQuoted;
		asciiTable['#'] = TokenKind.Comment;
	}

	public static bool IsCommentOrBracket(TokenKind type)
	{
		return type == TokenKind.Comment || type == TokenKind.BracketOpen || type == TokenKind.BracketClose;
	}

	public static bool IsOpenParen(char c)
	{
		return c == '(' || c == '[';
	}

	private Token MakeLexingResult(TokenKind type, String source, int start, int end)
	{
		Token ret = new Token();
		ret.Kind = type;
		ret.Start = start;
		ret.End = end;
		return ret;
	}

	public Token[] Tokenize(String input, ref TokenKind prevExpressionLineType)
	{
		List<Token> ret = new List<Token>();
		ret.Capacity = input.Length / 2;

		TokenKind defaultType = prevExpressionLineType;
		// Only kinds that can span lines carry over from the previous call. Any other incoming
		// kind, including Unquoted, restarts the line as Plain.
		if (defaultType != TokenKind.Plain && defaultType != TokenKind.SingleQuoted && defaultType != TokenKind.DoubleQuoted && defaultType != TokenKind.Escape2 && defaultType != TokenKind.Comment && defaultType != TokenKind.BracketOpen)
			prevExpressionLineType = TokenKind.Plain;

		int lastStart = 0;
		bool breakAfterPrevious = false;
		bool prevCharIsBackslash = false;

		for (int i = 0; i < input.Length; i++)
		{
			int specialSkip = 0;
			int ofs = 0;
			char c = input[i];
			// Masking folds characters above 255 onto the table, e.g. 0x128 & 0xFF = 0x28, which
			// is '(' and so Paren.
			TokenKind thisCharType = asciiTable[((uint)c) & asciiTableSize];

			// Outside strings, \" opens an Escape2 run. specialSkip steps over the quote so it
			// does not open a string, and the run lasts until the next \".
			if (c == '\\' && i < input.Length - 1 && input[i + 1] == '\"' && (prevExpressionLineType != TokenKind.Escape2 && prevExpressionLineType != TokenKind.DoubleQuoted && prevExpressionLineType != TokenKind.SingleQuoted))
			{
				thisCharType = TokenKind.Escape2;
				specialSkip = 1;
			}

			// Together with the '<' case below, "$<" forms one Paren token instead of two.
			if (c == '$' && i < input.Length - 1 && input[i + 1] == '<')
				thisCharType = TokenKind.Paren;

			switch (prevExpressionLineType)
			{
				case TokenKind.SingleQuoted:
				case TokenKind.DoubleQuoted:
					if (!prevCharIsBackslash)
					{
						if (c == '\"' || c == '\'')
						{
							// Only the matching quote closes the string, so ' inside "..." stays
							// text. ofs=1 keeps the closing quote in the string span.
							if (c == '\'' == (prevExpressionLineType == TokenKind.SingleQuoted))
							{
								ofs = 1;
								thisCharType = TokenKind.Plain;
							}
							else
								thisCharType = prevExpressionLineType;
						}
						else
							thisCharType = prevExpressionLineType;
					}
					else
						thisCharType = prevExpressionLineType;

					// A second backslash clears the flag, so \\ does not escape the next
					// character.
					if (c == '\\' && !prevCharIsBackslash)
						prevCharIsBackslash = true;
					else
						prevCharIsBackslash = false;
					break;
				case TokenKind.Escape2:
					if (prevCharIsBackslash && (c == '\"'))
					{
						ofs = 1;
						thisCharType = TokenKind.Plain;
					}
					else
						thisCharType = prevExpressionLineType;

					if (c == '\\' && !prevCharIsBackslash)
						prevCharIsBackslash = true;
					else
						prevCharIsBackslash = false;
					break;
				case TokenKind.Comment:
					if (c == '\r' || c == '\n')
						thisCharType = TokenKind.Plain;
					else
						thisCharType = prevExpressionLineType;
					break;
				case TokenKind.Unquoted:
					// A backslash before a quote or space keeps that character inside the unquoted
					// word.
					if (prevCharIsBackslash && (c == '\"' || c == '\'' || c == ' '))
						thisCharType = prevExpressionLineType;

					if (c == '\\' && !prevCharIsBackslash)
						prevCharIsBackslash = true;
					else
						prevCharIsBackslash = false;
					break;
				case TokenKind.BracketOpen:
					// At "]]" the second ] becomes a one-character BracketClose span, which ends
					// the #[[ comment.
					if (i >= 1 && input[i] == ']' && input[i - 1] == ']')
						thisCharType = TokenKind.BracketClose;
					else
						thisCharType = prevExpressionLineType;
					break;
			}

			bool forceBreakBefore = false;
			switch (thisCharType)
			{
				case TokenKind.Paren:
					if (c == '<' && i != 0 && input[i - 1] == '$')
						breakAfterPrevious = false;
					else
						forceBreakBefore = true;
					break;
				case TokenKind.Separator:
					if (c == ',')
						forceBreakBefore = true;
					break;
				case TokenKind.Comment:
					// #[[ opens a bracket comment, which can span lines, instead of a line
					// comment.
					if (prevExpressionLineType != TokenKind.Comment && i < input.Length - 2 && input[i + 1] == '[' && input[i + 2] == '[')
						thisCharType = TokenKind.BracketOpen;
					break;
			}

			if (thisCharType != prevExpressionLineType || forceBreakBefore || breakAfterPrevious)
			{
				if (prevExpressionLineType != TokenKind.Plain)
					ret.Add(MakeLexingResult(prevExpressionLineType, input, lastStart, i + ofs));

				prevExpressionLineType = thisCharType;
				lastStart = i + ofs;
				// After a forced break the next character breaks too, so every paren and comma is
				// its own one-character span.
				breakAfterPrevious = forceBreakBefore;
				prevCharIsBackslash = false;
			}

			i += specialSkip;
		}

		if (prevExpressionLineType != TokenKind.Plain)
			ret.Add(MakeLexingResult(prevExpressionLineType, input, lastStart, input.Length));

		// An unterminated quote carries to the next line only when the line ends right after a
		// backslash. Comments and closed brackets always end here.
		switch (prevExpressionLineType)
		{
			case TokenKind.SingleQuoted:
			case TokenKind.DoubleQuoted:
				if (!prevCharIsBackslash)
					prevExpressionLineType = TokenKind.Plain;
				break;
			case TokenKind.Comment:
			case TokenKind.BracketClose:
				prevExpressionLineType = TokenKind.Plain;
				break;
		}

		return ret.ToArray();
	}

	/// <summary>
	/// For "a${b}c" this yields "a", "${b}" and "c". A bare "$X" yields "$" followed by "X", since
	/// only braces extend a variable.
	/// </summary>
	public void SplitVariables(string source, Token token, List<Token> output)
	{
		TokenKind prev = token.Kind;
		bool isString = token.Kind == TokenKind.SingleQuoted || token.Kind == TokenKind.DoubleQuoted;
		int tokenStart = token.Start;
		int bracesDepth = 0;

		for (int i = token.Start; i < token.End; i++)
		{
			char c = source[i];
			TokenKind current;
			if (c == '$')
				current = isString ? TokenKind.QuotedVariable : TokenKind.Variable;
			else if (c == '{')
			{
				bracesDepth++;
				current = prev;
			}
			else if (c == '}' && bracesDepth != 0)
			{
				bracesDepth--;
				current = prev;
			}
			else
				current = bracesDepth == 0 ? token.Kind : (isString ? TokenKind.QuotedVariable : TokenKind.Variable);

			if (prev != current && tokenStart != i)
			{
				output.Add(MakeLexingResult(prev, source, tokenStart, i));
				tokenStart = i;
			}

			prev = current;
		}

		// The last piece is always added. An empty token yields one empty piece.
		output.Add(MakeLexingResult(prev, source, tokenStart, token.End));
	}

	public struct Token
	{
		public TokenKind Kind;
		public int Start;
		public int End;

		public int Length
		{
			get { return End - Start; }
		}

		public string GetText(string source)
		{
			// Start equal to source.Length also gives null, even for an empty span.
			if (Start < 0 || Start >= source.Length)
				return null;
			if (End < 0 || End > source.Length || End < Start)
				return null;
			return source.Substring(Start, End - Start);
		}

		public override string ToString()
		{
			return String.Format("{0}..{1} [{2}]", Start, End, Kind);
		}
	}
}
