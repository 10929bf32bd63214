using System;
using System.Collections.Generic;

/// <summary>
/// Splits CMake text into comments, quoted, bracket and unquoted arguments and the parentheses
/// around command arguments. Whitespace and line breaks give no tokens. A construct still open
/// at the end of the text (a quoted string or a bracket comment or argument) is reported through
/// the state, so that tokenizing the next line continues it.
/// </summary>
public class CMakeLexer
{
	public enum TokenType
	{
		/// <summary>
		/// The state between tokens; the default, so a new text starts in it.
		/// </summary>
		Normal,
		LineComment,
		BracketComment,
		BracketCommentContinuation,
		QuotedString,
		QuotedStringContinuation,
		BracketArgument,
		Argument,
		Bracket,
		VariableReference,
		VariableReferenceInString,
	}

	public struct Token
	{
		public TokenType Type;
		/// <summary>
		/// Offset of the first character.
		/// </summary>
		public int Start;
		/// <summary>
		/// Offset just past the last character.
		/// </summary>
		public int End;

		public Token(TokenType type, int start, int end)
		{
			Type = type;
			Start = start;
			End = end;
		}

		public int Length() => End - Start;
	}

	public static bool IsOpeningBracket(char c) => c == '(';

	public static bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_';

	/// <summary>
	/// Tokenizes the text. On return, state tells what is still open at its end (Normal when
	/// nothing is). A construct continued from the previous call comes first, as a
	/// QuotedStringContinuation, BracketCommentContinuation or BracketArgument token.
	/// </summary>
	public Token[] Tokenize(string text, ref TokenType state)
	{
		List<Token> tokens = new List<Token>();
		int i = 0;

		switch (state)
		{
			case TokenType.QuotedString:
			case TokenType.QuotedStringContinuation:
				i = ScanQuotedString(text, 0, out bool closed);
				tokens.Add(new Token(TokenType.QuotedStringContinuation, 0, i));
				if (!closed)
					return tokens.ToArray();
				break;
			case TokenType.BracketComment:
			case TokenType.BracketCommentContinuation:
			case TokenType.BracketArgument:
				bool isComment = state == TokenType.BracketComment || state == TokenType.BracketCommentContinuation;
				i = ScanBracketClose(text, 0, -1, out bool bracketClosed);
				tokens.Add(new Token(isComment ? TokenType.BracketCommentContinuation : TokenType.BracketArgument, 0, i));
				if (!bracketClosed)
					return tokens.ToArray();
				break;
		}

		state = TokenType.Normal;
		while (i < text.Length)
		{
			char c = text[i];
			if (char.IsWhiteSpace(c))
			{
				i++;
				continue;
			}

			int start = i;
			if (c == '#')
			{
				int level = GetBracketOpenLevel(text, i + 1);
				if (level >= 0)
				{
					i = ScanBracketClose(text, i + level + 3, level, out bool closed);
					tokens.Add(new Token(TokenType.BracketComment, start, i));
					if (!closed)
					{
						state = TokenType.BracketComment;
						break;
					}
				}
				else
				{
					while (i < text.Length && text[i] != '\n' && text[i] != '\r')
						i++;
					tokens.Add(new Token(TokenType.LineComment, start, i));
				}
			}
			else if (c == '(' || c == ')')
			{
				tokens.Add(new Token(TokenType.Bracket, i, ++i));
			}
			else if (c == '"')
			{
				i = ScanQuotedString(text, i + 1, out bool closed);
				tokens.Add(new Token(TokenType.QuotedString, start, i));
				if (!closed)
				{
					state = TokenType.QuotedString;
					break;
				}
			}
			else if (c == '[' && GetBracketOpenLevel(text, i) is int bracketLevel && bracketLevel >= 0)
			{
				i = ScanBracketClose(text, i + bracketLevel + 2, bracketLevel, out bool closed);
				tokens.Add(new Token(TokenType.BracketArgument, start, i));
				if (!closed)
				{
					state = TokenType.BracketArgument;
					break;
				}
			}
			else
			{
				while (i < text.Length)
				{
					char ch = text[i];
					if (ch == '\\' && i + 1 < text.Length && text[i + 1] != '\n' && text[i + 1] != '\r')
					{
						i += 2;
						continue;
					}
					if (char.IsWhiteSpace(ch) || ch == '(' || ch == ')' || ch == '#' || ch == '"')
						break;
					i++;
				}
				tokens.Add(new Token(TokenType.Argument, start, i));
			}
		}

		return tokens.ToArray();
	}

	/// <summary>
	/// Adds the token to output, cut so that each variable reference ("${NAME}", "$ENV{NAME}",
	/// or a "$" not yet followed by a name) is a token of its own. References in quoted strings
	/// become VariableReferenceInString; bracket arguments and comments are added unchanged.
	/// </summary>
	public void SplitVariableReferences(string text, Token token, List<Token> output)
	{
		TokenType referenceType;
		switch (token.Type)
		{
			case TokenType.Argument:
				referenceType = TokenType.VariableReference;
				break;
			case TokenType.QuotedString:
			case TokenType.QuotedStringContinuation:
				referenceType = TokenType.VariableReferenceInString;
				break;
			default:
				output.Add(token);
				return;
		}

		int end = Math.Min(token.End, text.Length);
		int partStart = token.Start;
		int i = token.Start;
		while (i < end)
		{
			if (text[i] == '\\')
			{
				i += 2;
				continue;
			}
			if (text[i] != '$')
			{
				i++;
				continue;
			}

			int refEnd = ScanVariableReference(text, i, end);
			if (i > partStart)
				output.Add(new Token(token.Type, partStart, i));
			output.Add(new Token(referenceType, i, refEnd));
			partStart = i = refEnd;
		}

		if (partStart < end)
			output.Add(new Token(token.Type, partStart, end));
	}

	/// <summary>
	/// Returns the end of the reference that starts with the "$" at start: past the "}" that
	/// closes it (nested references included), or the end of its name when no "}" follows.
	/// </summary>
	private static int ScanVariableReference(string text, int start, int end)
	{
		int i = start + 1;
		while (i < end && IsIdentifierChar(text[i]))
			i++;
		if (i >= end || text[i] != '{')
			return i;

		int depth = 0;
		for (; i < end; i++)
		{
			char c = text[i];
			if (c == '{')
				depth++;
			else if (c == '}' && --depth == 0)
				return i + 1;
			else if (c == '"' || char.IsWhiteSpace(c))
				return i;
		}
		return end;
	}

	/// <summary>
	/// Scans a quoted string from just after its opening quote; returns the offset past the
	/// closing quote, or the end of the text when it stays open.
	/// </summary>
	private static int ScanQuotedString(string text, int i, out bool closed)
	{
		while (i < text.Length)
		{
			char c = text[i];
			if (c == '\\')
			{
				i += 2;
				continue;
			}
			if (c == '"')
			{
				closed = true;
				return i + 1;
			}
			i++;
		}
		closed = false;
		return text.Length;
	}

	/// <summary>
	/// For "[", "[[", "[=[" and the like at i, returns the number of "=" between the two "[";
	/// -1 when no bracket opens there.
	/// </summary>
	private static int GetBracketOpenLevel(string text, int i)
	{
		if (i >= text.Length || text[i] != '[')
			return -1;
		int level = 0;
		int j = i + 1;
		while (j < text.Length && text[j] == '=')
		{
			level++;
			j++;
		}
		return j < text.Length && text[j] == '[' ? level : -1;
	}

	/// <summary>
	/// Finds the "]" "="*level "]" that closes a bracket; returns the offset past it, or the
	/// end of the text. A level of -1 (a bracket continued from an earlier call, whose level is
	/// not kept in the state) accepts any number of "=".
	/// </summary>
	private static int ScanBracketClose(string text, int i, int level, out bool closed)
	{
		for (; i < text.Length; i++)
		{
			if (text[i] != ']')
				continue;
			int j = i + 1;
			int count = 0;
			while (j < text.Length && text[j] == '=')
			{
				count++;
				j++;
			}
			if (j < text.Length && text[j] == ']' && (level < 0 || count == level))
			{
				closed = true;
				return j + 1;
			}
		}
		closed = false;
		return text.Length;
	}
}
