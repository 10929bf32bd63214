/*
 * Splits one editor line into coloured tokens. Tokenize walks the string, asks GetToken for the
 * token at each start index, and resumes just after that token's end. GetToken calls FindTokenAt
 * with line -1, so ParseLine classifies the string on its own as a comment, directive, tab recipe,
 * assignment, rule or other text. ClassifyPosition then picks the span kind from that
 * classification and the position. GetToken maps each kind to a token class, a colour number and a
 * trigger. The cache fields come into play only when a non-negative line number is passed.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Tokenizer (Colorizer) for Makefiles.
/// Used by <see cref="Dravidor.LanguageServices.MakefileLanguageService.GetTokenizer"/>
/// </summary>
public class MakefileTokenizer : ITokenizer
{
	/// <summary>
	/// These four fields cache the last logical (backslash-joined) line read from the buffer and
	/// its physical line range. A value of -1 means nothing is cached yet.
	/// </summary>
	private string _cachedSource;
	private MakefileDocument.MakefileLine _cachedLine;
	private int _startLine = -1;
	private int _endLine = -1;

	protected class TokenMatch
	{
		/// <summary>
		/// Start and End are inclusive character indexes into the line text.
		/// </summary>
		public int Start;
		public int End;
		public TokenKind Kind;
	}

	protected enum TokenKind
	{
		Plain = 0,
		Directive = 1,
		Comment = 2,
		Rule = 3,
		Variable = 4,
		Dollar = 5,
		OpenBracket = 6,
		CloseBracket = 7,
		OpenParen = 8,
		CloseParen = 9,
		OpenBrace = 10,
		CloseBrace = 11,
	}

	/// <summary>
	/// With line &lt; 0 the buffer and the cache are skipped: document is classified as given, and
	/// start/end are -1. The order of the tests matters: "# a=b" is a comment, and "\tX=1" is a
	/// recipe because the tab test runs before the assignment test. Unlike the document parser, a
	/// tab line counts as a recipe here even with no preceding rule.
	/// </summary>
	protected MakefileDocument.MakefileLine ParseLine(ITextBuffer2 scanner, string document, int line)
	{
		if (line >= 0)
		{
			// The cached line is reused only if the requested physical line lies in its range and
			// its text equals that physical line's slice of the cached text.
			if (_startLine >= 0 && _endLine >= 0 && _cachedSource != null && _cachedLine != null && line >= _startLine && line <= _endLine && document == _cachedLine.GetTextAt(line))
			{
				return _cachedLine;
			}
			// ReadLogicalLine walks back while the previous lines end in '\\' to find _startLine.
			// It joins the continuation lines into document with CRLF and returns the last
			// physical index.
			_endLine = MakefileDocument.MakefileLine.ReadLogicalLine(line, scanner, ref document, out _startLine);
			_cachedSource = document;
		}

		int start = line >= 0 ? _startLine : -1;
		int end = line >= 0 ? _endLine : -1;

		if (MakefileDocument.CommentLine.IsCommentOrBlank(document))
			return _cachedLine = new MakefileDocument.CommentLine(document, start, end);
		if (MakefileDocument.DirectiveLine.IsDirective(document))
			return _cachedLine = new MakefileDocument.DirectiveLine(document, start, end);
		if (MakefileDocument.RecipeLine.StartsWithRecipePrefix(document, "\t"))
			return _cachedLine = new MakefileDocument.RecipeLine(document, start, end);
		if (MakefileDocument.VariableLine.IsAssignment(document))
			return _cachedLine = new MakefileDocument.VariableLine(document, start, end);
		if (MakefileDocument.RuleLine.IsRuleLine(document))
			return _cachedLine = new MakefileDocument.RuleLine(document, start, end);
		return _cachedLine = new MakefileDocument.TextLine(document, start, end);
	}

	protected static TokenMatch ClassifyPosition(MakefileDocument.MakefileLine line, int lineNumber, int start)
	{
		TokenMatch token = new TokenMatch();
		token.Start = start;
		// By default the span runs to the end of the text. The branches below shorten it.
		token.End = line.Text.Length - 1;

		bool isFirstLine = true;
		// Within a multi-line logical line whose line number is known, only the first physical
		// line gets rule or variable-name spans. With lineNumber -1 this stays true.
		if (lineNumber >= 0 && line.StartLine != line.EndLine)
			isFirstLine = line.StartLine == lineNumber;

		int indentLength = line.indent != null ? line.indent.Length : 0;

		if (isFirstLine && !string.IsNullOrEmpty(line.indent) && start < line.indent.Length)
		{
			token.Kind = TokenKind.Plain;
			token.End = line.indent.Length - 1;
			return token;
		}

		if (line is MakefileDocument.CommentLine)
		{
			token.Kind = TokenKind.Comment;
			return token;
		}

		if (line is MakefileDocument.DirectiveLine)
		{
			MakefileDocument.DirectiveLine directive = line as MakefileDocument.DirectiveLine;
			// For "  ifdef X" the end is 2 + 5 - 1 = 6. Indexes 0-1 form the plain indent span and
			// 2-6 form the directive.
			int end = indentLength + MakefileDocument.GetDirectiveKeyword(directive.GetKind()).Length - 1;
			if (end >= start)
			{
				token.Kind = TokenKind.Directive;
				token.End = end;
				return token;
			}
			token.Kind = TokenKind.Plain;
		}
		else if (isFirstLine && line is MakefileDocument.RuleLine)
		{
			MakefileDocument.RuleLine rule = line as MakefileDocument.RuleLine;
			// For "all: main.o" Targets is "all", so the end is 0 + 3 - 1 = 2, and start 0 yields
			// Rule 0..2.
			int end = indentLength + (rule != null && rule.Targets != null ? rule.Targets.Length : 0) - 1;
			if (end >= start)
			{
				token.Kind = TokenKind.Rule;
				token.End = end;
				return token;
			}
			token.Kind = TokenKind.Plain;
		}
		else if (isFirstLine && line is MakefileDocument.VariableLine)
		{
			MakefileDocument.VariableLine variable = line as MakefileDocument.VariableLine;
			// For "CC := gcc" Name is "CC", so start 0 gives Variable 0..1. Start 2 finds no
			// special character and stays Plain up to index 8.
			int end = indentLength + (variable != null && variable.Name != null ? variable.Name.Length : 0) - 1;
			if (end >= start)
			{
				token.Kind = TokenKind.Variable;
				token.End = end;
				return token;
			}
			token.Kind = TokenKind.Plain;
		}
		else
		{
			token.Kind = TokenKind.Plain;
		}

		if (token.Kind == TokenKind.Plain)
		{
			char[] specialChars = new char[] { '$', '[', ']', '(', ')', '{', '}' };
			// A plain span stops before the next special character. If that character sits at
			// start itself, it becomes a one-character token. For "$(CC)" the spans are Dollar 0,
			// OpenParen 1, Plain 2..3 and CloseParen 4. When nothing is found (pos -1), the span
			// keeps running to the end of the text.
			int pos = line.Text.IndexOfAny(specialChars, start);
			if (pos == start)
			{
				token.End = pos;
				switch (line.Text[pos])
				{
					case '$':
						token.Kind = TokenKind.Dollar;
						break;
					case '[':
						token.Kind = TokenKind.OpenBracket;
						break;
					case ']':
						token.Kind = TokenKind.CloseBracket;
						break;
					case '(':
						token.Kind = TokenKind.OpenParen;
						break;
					case ')':
						token.Kind = TokenKind.CloseParen;
						break;
					case '{':
						token.Kind = TokenKind.OpenBrace;
						break;
					case '}':
						token.Kind = TokenKind.CloseBrace;
						break;
				}
			}
			else if (pos > 0)
			{
				token.End = pos - 1;
			}
		}

		return token;
	}

	protected TokenMatch FindTokenAt(ITextBuffer2 scanner, string document, int line, int index)
	{
		// An index past the end yields null, and GetToken then emits a one-character token at that
		// index.
		if (document.Length - 1 < index)
			return null;
		return ClassifyPosition(ParseLine(scanner, document, line), line, index);
	}

	private NativeTokenInfo GetToken(ITextBuffer2 scanner, string document, int index)
	{
		// Passing -1 makes ParseLine classify document alone, so scanner is never read on this
		// path.
		TokenMatch match = FindTokenAt(scanner, document, -1, index);
		if (match == null)
			return new NativeTokenInfo { StartIndex = index, EndIndex = index };

		NativeTokenInfo info = new NativeTokenInfo();
		info.StartIndex = match.Start;
		info.EndIndex = match.End;
		info.Token = (int)match.Kind;
		info.Trigger = CommandStatus.None;
		info.Type = TokenClass.Text;
		// These are the defaults for Plain and for any kind the switch leaves untouched.
		info.Color = 1;

		switch (match.Kind)
		{
			case TokenKind.Comment:
				info.Type = TokenClass.Comment;
				info.Color = 3;
				break;
			case TokenKind.Directive:
				info.Type = TokenClass.Keyword;
				info.Color = 2;
				break;
			case TokenKind.Rule:
				info.Type = TokenClass.String;
				info.Color = 4;
				break;
			case TokenKind.Plain:
				info.Type = TokenClass.Text;
				info.Color = 1;
				break;
			case TokenKind.Variable:
				info.Type = TokenClass.Text;
				info.Color = 5;
				break;
			case TokenKind.Dollar:
				info.Type = TokenClass.Delimiter;
				info.Color = 1;
				// A '$' raises MemberSelect, the trigger for variable completion.
				info.Trigger = CommandStatus.MemberSelect;
				break;
			case TokenKind.OpenBracket:
			case TokenKind.CloseBracket:
			case TokenKind.OpenParen:
			case TokenKind.CloseParen:
			case TokenKind.OpenBrace:
			case TokenKind.CloseBrace:
				info.Type = TokenClass.Text;
				info.Color = 1;
				info.Trigger = CommandStatus.MatchBraces;
				break;
		}

		// This check applies only to the token that ends on the last character. "X = $(CC"
		// qualifies because only letters follow the last "$(". "$(CC)" does not, because of the
		// ')' character.
		bool startsVariableReference = (document.EndsWith("$") || document.EndsWith("$(")) && info.EndIndex == document.Length - 1;
		if (!startsVariableReference && info.EndIndex == document.Length - 1)
		{
			int refStart = document.LastIndexOf("$(");
			if (refStart >= 0)
			{
				bool hasNonLetter = false;
				for (int i = refStart + "$(".Length; i < document.Length; i++)
				{
					if (!char.IsLetter(document[i]))
					{
						hasNonLetter = true;
						break;
					}
				}
				startsVariableReference = !hasNonLetter;
			}
		}
		// This line can only switch the trigger to MemberSelect. Otherwise the trigger chosen by
		// the switch stays as it was.
		info.Trigger = startsVariableReference ? CommandStatus.MemberSelect : info.Trigger;
		return info;
	}

	public IEnumerable<NativeTokenInfo> TokenizeLine(ITextBuffer2 scanner, string document, ref int state, ISourceFile sourceFile)
	{
		// The state and sourceFile arguments are ignored. No state carries over between lines, and
		// state is returned unchanged.
		return Tokenize(scanner, document);
	}

	public IEnumerable<NativeTokenInfo> Tokenize(ITextBuffer2 scanner, string document)
	{
		for (int startIndex = 0; startIndex < document.Length; )
		{
			NativeTokenInfo info = GetToken(scanner, document, startIndex);
			// This forces every token to cover at least the current character, so startIndex
			// always advances and the loop ends.
			if (info.EndIndex < startIndex)
				info.EndIndex = startIndex;
			startIndex = info.EndIndex + 1;
			yield return info;
		}
	}
}
