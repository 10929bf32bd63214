/*
 * Colours source text one line at a time, carrying state between lines in singleLineLexerState.
 * Bit 30 marks lines inside a block that a "% c-sdk" line opens and a line starting with "%}"
 * closes. Lines inside the block go through a keyword lexer built on demand, whose state is kept
 * in the low 16 bits. Other lines are split by a plain lexer and classified by punctuation and
 * position.
 */
using ZalmeZa;
using ZalmeZa.ER;
using ZalmeZa.Forms;
using GalleRio;
using System;
using System.Collections.Generic;
using static CharClassifier;

internal class PioTokenizer : ITokenizer
{
	KeywordLexer _PioiasmTokenizer;
	/// <summary>
	/// Built on first use. If the keyword lookup yields null or throws, it stays null and is tried
	/// again on the next access.
	/// </summary>
	KeywordLexer PioiasmTokenizer
	{
		get
		{
			if (_PioiasmTokenizer == null)
			{
				try
				{
					var s = BackgroundWork.u1.q1()?.j2()?.GetAnnotatedKeywords();
					if (s != null)
					{
						_PioiasmTokenizer = new KeywordLexer(s, false);
					}
				}
				catch { }
			}
			return _PioiasmTokenizer;
		}
	}

	/// <summary>
	/// Callers pass an exclusive end, such as line.Length, which is stored one lower.
	/// </summary>
	static LexerToken CreateNewToken(TokenKind style, int from, int to, TokenClass locationType)
	{
		return new LexerToken { c = (uint)style, d = from, e = to - 1, a = locationType };
	}

	public IEnumerable<LexerToken> TokenizeLine(ILineContext fileParsingInfo, string line, ref int singleLineLexerState, ISourceFile sourceFile)
	{
		var ret = new List<LexerToken>();
		var lastPiolibLexerState = SymbolCategory.Normal;
		var tokens = _OriginalFdTokenizer.b(line, ref lastPiolibLexerState, false);
		string firstToken = null;

		// Because << binds tighter than &, this tests bit 30 alone.
		if ((singleLineLexerState & 1 << 30) != 0)
		{
			if (line.Trim().StartsWith("%}"))
			{
				int i = line.IndexOf("%}");
				if (i >= 0)
					ret.Add(CreateNewToken(TokenKind.Bold, i, i + 2, TokenClass.Keyword));
				// Resetting to 0 sends the next line back through the plain rules, and the rest of
				// this line is not coloured.
				singleLineLexerState = 0;
			}
			else
			{
				KeywordLexer piolibTokenizer = PioiasmTokenizer;
				lastPiolibLexerState = (SymbolCategory)(singleLineLexerState & 0x0000ffff);

				if (piolibTokenizer != null)
				{
					tokens = piolibTokenizer.b(line, ref lastPiolibLexerState, true);
					foreach (var tkn in tokens)
					{
						var t = new LexerToken { d = tkn.d, e = tkn.g - 1, b = (int)lastPiolibLexerState << 24 };

						switch (tkn.a)
						{
							case SymbolCategory.StartString:
								t.a = TokenClass.Comment;
								t.c = 3u;
								break;
							case SymbolCategory.String:
							case SymbolCategory.CharConstant:
							case SymbolCategory.EndChar:
								t.a = TokenClass.Literal;
								t.c = 4u;
								break;
							case SymbolCategory.EOL:
							case SymbolCategory.EndString:
								t.a = TokenClass.Keyword;
								t.c = 2u;
								break;
							default:
								t.a = TokenClass.Text;
								t.c = 1u;
								break;
						}
						ret.Add(t);
					}
				}
				// When no keyword lexer is available, the state read from the low bits is saved
				// back unchanged.
				singleLineLexerState = (1 << 30) | (int)lastPiolibLexerState;
			}
		}
		else
		{
			for (int c = 0; c < tokens.Length; c++)
			{
				var t = tokens[c];
				string token = t.b(line);
				if (c == 0)
					firstToken = token;

				if (token == ";")
				{
					ret.Add(CreateNewToken(TokenKind.Italic, tokens[c].d, line.Length, TokenClass.Comment));
					break;
				}
				else if (token == ":")
				{
					ret.Clear();
					ret.Add(CreateNewToken(TokenKind.Strikethrough, 0, tokens[c].g, TokenClass.Identifier));
				}
				else if (token == "." && c < tokens.Length - 1)
				{
					c++;
					ret.Add(CreateNewToken(TokenKind.Underline, 0, tokens[c].g, TokenClass.Identifier));
				}
				else if (c == 0 && token == "%" && line.Substring(t.g).TrimStart().ToLower().StartsWith("c-sdk"))
				{
					int linePart = line.IndexOf("c-sdk", t.g, StringComparison.InvariantCultureIgnoreCase);
					if (linePart < 0)
						continue;

					ret.Add(CreateNewToken(TokenKind.Bold, t.d, linePart + 5, TokenClass.Keyword));
					// Marks the following lines as block content; nothing after "c-sdk" on this
					// line is coloured.
					singleLineLexerState = 1 << 30;
					break;
				}
				else
				{
					if (c == 0)
						ret.Add(CreateNewToken(TokenKind.Bold, tokens[c].d, tokens[c].g, TokenClass.Keyword));
					else
						ret.Add(CreateNewToken(TokenKind.Normal, tokens[c].d, tokens[c].g, TokenClass.Identifier));
				}
			}

			// On lines whose first token is jmp, in any case, the last token with style value 1 is
			// restyled to 5.
			if (firstToken?.ToLower() == "jmp")
			{
				for (int c = ret.Count - 1; c >= 0; c--)
				{
					var l = ret[c];
					if (l.c == 1u)
					{
						l.c = 5u;
						ret[c] = l;
						break;
					}
				}
			}
		}
		return ret;
	}

	KeywordLexer _OriginalFdTokenizer = new KeywordLexer(null, false);
}
