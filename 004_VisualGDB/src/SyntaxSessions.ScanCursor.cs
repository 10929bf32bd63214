using System;
using System.Collections.Generic;
using ZalmeZa.Editor.Coordinates;

public static partial class SyntaxSessions
{
	/// <summary>
	/// Walks the tokens of a document forward or backward from a line of it
	/// (EditorContext.CreateScanCursor). Lines are read and tokenized on demand; a line's lexer
	/// state comes from the lines before it, so a comment that spans lines is seen as one.
	/// </summary>
	public class ScanCursor : SourceText, IDisposable
	{
		readonly Func<int, string> _GetLine;
		readonly int _LineCount;
		readonly Lexer _Lexer;
		readonly List<Lexer2.Token[]> _Tokens = new List<Lexer2.Token[]>();
		readonly List<string> _Lines = new List<string>();
		Lexer2.TokenType _State = Lexer2.TokenType.Whitespace;

		public readonly SourceCoordinates Position;

		public ScanCursor(SourceCoordinates position, int lineCount, Func<int, string> getLine, Lexer lexer)
		{
			Position = position;
			_LineCount = lineCount;
			_GetLine = getLine;
			_Lexer = lexer;
		}

		Lexer2.Token[] GetTokens(int line)
		{
			while (_Tokens.Count <= line)
			{
				string text = (_GetLine(_Tokens.Count) ?? "").TrimEnd('\r');
				_Lines.Add(text);
				_Tokens.Add(_Lexer.Tokenize(text, ref _State, false));
			}
			return _Tokens[line];
		}

		/// <summary>
		/// The tokens from startOffset of the cursor's line on (forward: the token there and those
		/// after it; backward: those that start there or before, last first), then those of the
		/// next or previous lines, over at most maxLines lines after the first (-1: to the end of the
		/// document). Whitespace is skipped, and comments unless includeComments is set.
		/// </summary>
		public IEnumerable<ScanToken> Scan(bool forward, int startOffset, int maxLines, bool includeComments)
		{
			int step = forward ? 1 : -1;
			for (int line = Position.Line, passed = 0; line >= 0 && line < _LineCount && (maxLines < 0 || passed <= maxLines); line += step, passed++)
			{
				Lexer2.Token[] tokens = GetTokens(line);
				for (int i = forward ? 0 : tokens.Length - 1; i >= 0 && i < tokens.Length; i += step)
				{
					Lexer2.Token token = tokens[i];
					if (token.Type == Lexer2.TokenType.Whitespace || (token.Type == Lexer2.TokenType.Comment && !includeComments))
						continue;
					if (line == Position.Line && (forward ? token.End <= startOffset : token.Start > startOffset))
						continue;
					yield return new ScanToken { Line = line, Token = token };
				}
			}
		}

		/// <summary>
		/// The tokens that touch the cursor's position on its line: the one it stands in, the one
		/// that ends there and the one that starts there (brace matching looks on both sides of
		/// the caret). Whitespace and comments are left out.
		/// </summary>
		public ScanToken[] GetCurrentTokens()
		{
			if (Position.Line < 0 || Position.Line >= _LineCount)
				return new ScanToken[0];
			var result = new List<ScanToken>();
			foreach (Lexer2.Token token in GetTokens(Position.Line))
			{
				if (token.Type == Lexer2.TokenType.Whitespace || token.Type == Lexer2.TokenType.Comment)
					continue;
				if (token.Start <= Position.CharOffset && token.End >= Position.CharOffset)
					result.Add(new ScanToken { Line = Position.Line, Token = token });
			}
			return result.ToArray();
		}

		/// <summary>
		/// The tokens from (line, offset) to the end of the document, as the statement reader reads
		/// them: each with the text before it on its line, whose Offset is the line's number.
		/// Preprocessor directive lines are left out.
		/// </summary>
		public IEnumerable<LexerExtensions.TokenInfo> EnumerateTokens(int line, int offset)
		{
			for (int l = Math.Max(line, 0); l < _LineCount; l++)
			{
				Lexer2.Token[] tokens = GetTokens(l);
				if (tokens.Length != 0 && tokens[0].Type == Lexer2.TokenType.PreprocessorDirective)
					continue;
				var lineText = new LexerExtensions.LineText(_Lines[l]) { Offset = l };
				for (int i = 0; i < tokens.Length; i++)
				{
					if (l == line && tokens[i].Start < offset)
						continue;
					int prevEnd = i > 0 ? tokens[i - 1].End : 0;
					yield return new LexerExtensions.TokenInfo
					{
						Line = lineText,
						Prefix = lineText.Text.Substring(prevEnd, Math.Max(0, tokens[i].Start - prevEnd)),
						Value = tokens[i].GetText(lineText.Text),
						IsFirstToken = i == 0,
						Token = tokens[i],
						TokenIndex = i,
					};
				}
			}
		}

		public string GetText(ScanToken token)
		{
			GetTokens(token.Line);
			return token.Token.GetText(_Lines[token.Line]);
		}

		public void Dispose()
		{
			_Tokens.Clear();
			_Lines.Clear();
		}
	}
}
