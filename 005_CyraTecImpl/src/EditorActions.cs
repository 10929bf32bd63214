/*
 * Provides editor helpers for a C++ language service: a completion list that commits items into
 * the text view, token and line walks over a source buffer, preprocessor directive classification,
 * range tracking, and automatic insertion and overtyping of closing brackets and quotes.
 * TokenizedLines tokenizes the request line once when it is built. It re-tokenizes other lines on
 * demand through the colorizer, carrying lexer state from line to line when walking forward.
 * AutoCloseBracketHandler keeps a list of closers it inserted. OnTypedChar reacts to each typed
 * character, and UpdateAfterEdit has to see buffer edits so that the recorded closer positions
 * follow the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;

using ZalmeZa;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Completion list over any list of objects, whose ToString gives both the display text and the
/// description. Every item shares one image and is shown and preferred, and no filter bits are
/// used.
/// </summary>
class ListCompletionSource : CompletionListBase
{
	protected List<object> items;
	KeyCode m_ColorizationMode;
	/// <summary>
	/// A handler may set suppressCommit to stop the item text being inserted, and may set
	/// forceCommitCurrentLine to have the commit character typed instead.
	/// </summary>
	public delegate void CommitHandler(ListCompletionSource sender, IVsTextView view, string line, object lineData, char commitChar, ref bool suppressCommit, ref bool forceCommitCurrentLine);
	public ListCompletionSource(CppFileSession source, int position, int length, List<object> coll, KeyCode cm) : base(source, position, length)
	{
		items = coll;
		m_ColorizationMode = cm;
	}
	public override int Count
	{
		get { return items.Count; }
	}
	public override string GetDisplayText(int index)
	{
		return items[index].ToString();
	}
	public override string GetDescription(int index)
	{
		return items[index].ToString();
	}
	public override int GetImageIndex(int index)
	{
		// The image is the numeric value of the colorization mode given at construction, the same
		// for every item.
		return (int)m_ColorizationMode;
	}
	public override bool SupportsFiltering
	{
		get { return true; }
	}
	public override bool IsPreferredItem(int index)
	{
		return true;
	}
	public override bool IsHidden(int index)
	{
		return false;
	}
	public override int ItemFlagCount
	{
		get { return 0; }
	}
	protected override int GetFilterBit(int position)
	{
		return 0;
	}
	public override string GetItemDetails(int index, bool isHilited, out string className, out string keywordToHilite, out EventHandler linkClickHandler)
	{
		className = keywordToHilite = null;
		linkClickHandler = null;
		return null;
	}
	protected override bool PrefixFilterEnabled { get { return false; } }
	/// <summary>
	/// A space always commits; for any other character this returns null and gives no decision of
	/// its own.
	/// </summary>
	public override bool? ShouldCommit(string line, int position, char c)
	{
		if (c == ' ')
			return true;
		return null;
	}
	public event CommitHandler CommitRequested;
	public override bool TryCommit(IVsTextView view, string typedText, int index, int line, char c, out string newLine)
	{
		// A tab commit sets line to nonzero so it passes the zero-line rejection below; for other
		// characters a zero line refuses the commit.
		if (c == '\t')
			line = 1;
		newLine = null;
		// An out-of-range index or a zero line returns false with newLine null.
		if (index < 0 || index >= items.Count || line == 0)
			return false;
		bool suppressCommit = false;
		bool forceCommitCurrentLine = false;
		if (CommitRequested != null)
			CommitRequested(this, view, typedText, items[index], c, ref suppressCommit, ref forceCommitCurrentLine);
		// When suppressed, nothing from the list is inserted, and the commit character is typed
		// only if a handler also forced it. Both paths return true.
		if (suppressCommit)
		{
			if (forceCommitCurrentLine)
				TypeCharacter(view, c);
		} else
		{
			// Otherwise the item text replaces the text at the caret and is reported back through
			// newLine.
			ReplaceTextAtCaret(view, items[index].ToString(), false, false);
			newLine = items[index].ToString();
		}
		return true;
	}
	internal void CommitOnTab(IVsTextView view)
	{
		TypeCharacter(view, '\t');
	}
}

static class SourceRangeHelper
{
	/// <summary>
	/// Gives the coordinates of the token's start, or of its end when end is true; a location
	/// without a line yields default coordinates.
	/// </summary>
	static SourceCoordinates ToCoordinates(Tokenizer.TokenLocation source, bool end = false)
	{
		if (source.Line == null)
			return default(SourceCoordinates);
		return new SourceCoordinates(source.Line.Line, end ? source.Token.End : source.Token.Start);
	}

	/// <summary>
	/// Single-line range covering the token's columns, or null when the location has no line.
	/// </summary>
	static TextRange ToTextRange(Tokenizer.TokenLocation source)
	{
		if (source.Line == null)
			return null;
		return new TextRange() { startLine = source.Line.Line, endLine = source.Line.Line, startColumn = source.Token.Start, endColumn = source.Token.End };
	}

	/// <summary>
	/// Trim strips whitespace and '#' from both ends, so "  #ifdef\r" becomes "ifdef" and maps to
	/// If. elif counts as Else, and anything unlisted, including an empty string, gives None.
	/// </summary>
	public static DirectiveKind ParseDirective(string directive)
	{
		if (directive == null)
			return DirectiveKind.None;
		directive = directive.Trim(' ', '\t', '\r', '\n', '#');
		switch (directive)
		{
			case "if":
			case "ifdef":
			case "ifndef":
				return DirectiveKind.If;
			case "endif":
				return DirectiveKind.EndIf;
			case "else":
			case "elif":
				return DirectiveKind.Else;
			default:
				return DirectiveKind.None;
		}
	}

	/// <summary>
	/// Tokenizes the request line once for lookups at the request column, and walks neighbouring
	/// lines by re-tokenizing them through the colorizer.
	/// </summary>
	public class TokenizedLines : IDisposable
	{
		readonly KeywordKind m_LineState;
		readonly KeywordMatch[] m_Tokens;
		readonly int m_Column;
		readonly int m_Line;
		readonly string[] m_Lines;
		readonly int m_LineCount;
		readonly CppColorizer m_Colorizer;
		readonly bool m_NotBuilt;
		readonly ITextBuffer m_Buffer;
		/// <summary>
		/// One-line cache, used only when text comes from the buffer rather than from a split line
		/// array.
		/// </summary>
		string m_CachedLineText;
		int m_CachedLine;

		/// <summary>
		/// Source is split on '\n' only, so lines can keep a trailing '\r'; a null Source makes the
		/// other constructor read lines from the buffer.
		/// </summary>
		public TokenizedLines(IParseRequest request, CppFileSession session)
			: this(session, request.Source?.Split(new char[] { '\n' }), request.Line, request.Column, request.buffer)
		{
		}

		public TokenizedLines(CppFileSession session, string[] lines, int line, int column, ITextBuffer buffer)
		{
			string text;
			if (lines != null)
			{
				if (line >= lines.Length)
					throw new Exception("Invalid line index: " + line.ToString());
				text = lines[line];
				m_Lines = lines;
				m_LineCount = lines.Length;
			}
			else
			{
				text = buffer.GetLine(line);
				m_LineCount = buffer.GetLineCount();
			}
			// A column past the end of the line is clamped to its length, so column 12 on a
			// 9-character line becomes 9.
			if (column > text.Length)
				column = text.Length;

			bool notBuilt = session.IsNotBuilt;
			CppColorizer colorizer = (CppColorizer)session.LanguageService.GetColorizer();
			try
			{
				// Any failure reading the starting lexer state falls back to Whitespace instead of
				// aborting construction.
				m_LineState = CppColorizer.StateToKind(buffer.GetLineLength(line));
			}
			catch
			{
				m_LineState = KeywordKind.Whitespace;
			}
			// A copy is passed by reference so that m_LineState keeps the state at the start of
			// the line for later walks.
			KeywordKind state = m_LineState;
			KeywordMatch[] tokens = colorizer.TokenizeLine(text, ref state, notBuilt);
			if (tokens == null)
				throw new Exception("Cannot tokenize line" + line.ToString());
			m_Tokens = tokens;
			m_Line = line;
			m_Column = column;
			m_Colorizer = colorizer;
			m_NotBuilt = notBuilt;
			m_Buffer = buffer;
		}

		/// <summary>
		/// A token that strictly contains the column is returned alone. Otherwise every token
		/// starting or ending exactly at the column is collected: for "a+" at column 1, both "a"
		/// (0..1) and "+" (1..2). The result is empty when no token touches the column.
		/// </summary>
		public LineToken[] GetTokensAtColumn()
		{
			List<LineToken> result = new List<LineToken>();
			for (int i = 0; i < m_Tokens.Length; i++)
			{
				if (m_Tokens[i].Start < m_Column && m_Tokens[i].End > m_Column)
					return new LineToken[] { new LineToken() { Line = m_Line, Token = m_Tokens[i] } };
				if (m_Tokens[i].End == m_Column || m_Tokens[i].Start == m_Column)
					result.Add(new LineToken() { Line = m_Line, Token = m_Tokens[i] });
			}
			return result.ToArray();
		}

		public string GetTokenText(LineToken token)
		{
			return GetLineText(token.Line).Substring(token.Token.Start, token.Token.GetLength());
		}

		public string GetLineText(int line)
		{
			if (m_Lines != null)
				return m_Lines[line];
			// m_CachedLine starts at 0, so the null-text check stops the first call from returning
			// an empty cache.
			if (m_CachedLine == line && m_CachedLineText != null)
				return m_CachedLineText;
			m_CachedLineText = m_Buffer.GetLine(line);
			m_CachedLine = line;
			return m_CachedLineText;
		}

		/// <summary>
		/// includeBoundaries sets the direction: true walks forward from column and false walks
		/// backward. A limit other than -1 is the line to start from instead of the request line.
		/// </summary>
		public IEnumerable<LineToken> EnumerateTokens(bool includeBoundaries, int column, int limit = -1, bool skipPreprocessor = false)
		{
			int step = includeBoundaries ? 1 : -1;
			KeywordKind state = KeywordKind.Whitespace;
			int startLine = limit;
			if (startLine == -1)
			{
				startLine = m_Line;
				state = m_LineState;
			}
			else
			{
				try
				{
					// The starting state on another line comes from the buffer's token at column
					// 0; if that fails it stays Whitespace.
					state = CppColorizer.StateToKind(m_Buffer.GetToken(startLine, 0).depth);
				}
				catch
				{
				}
			}

			for (int line = startLine; line >= 0 && line < m_LineCount; line += step)
			{
				KeywordMatch[] tokens;
				if (line == m_Line)
				{
					tokens = m_Tokens;
					// Walking forward, the request line is tokenized again only to advance state
					// for the next line; the cached tokens are the ones yielded.
					if (includeBoundaries)
						m_Colorizer.TokenizeLine(GetLineText(line), ref state, m_NotBuilt);
				}
				else
				{
					// Walking backward, state cannot be carried from the line below, so each line
					// reloads its own state from the buffer.
					if (!includeBoundaries)
					{
						try
						{
							state = CppColorizer.StateToKind(m_Buffer.GetToken(line, 0).depth);
						}
						catch
						{
						}
					}
					tokens = m_Colorizer.TokenizeLine(GetLineText(line), ref state, m_NotBuilt);
				}

				// A line that cannot be tokenized is skipped whole, and so is a line starting with
				// a preprocessor token when skipPreprocessor is set.
				if (tokens == null || (skipPreprocessor && tokens.Length != 0 && tokens[0].Kind == KeywordKind.Preprocessor))
					continue;

				for (int i = includeBoundaries ? 0 : tokens.Length - 1; i >= 0 && i < tokens.Length; i += step)
				{
					// On the first line, a forward walk drops tokens starting before column and a
					// backward walk drops tokens starting after it. Later lines yield every token.
					if (line == startLine)
					{
						if (includeBoundaries)
						{
							if (tokens[i].Start < column)
								continue;
						}
						else if (tokens[i].Start > column)
							continue;
					}
					yield return new LineToken() { Line = line, Token = tokens[i] };
				}
			}
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Walks forward from lineOwnerState (-1 meaning the request line) to the last line and
		/// yields each line with its tokens, even when those tokens are null or empty. Lines
		/// starting with a preprocessor token are appended to Matches when it is given.
		/// </summary>
		internal IEnumerable<KeyValuePair<Tokenizer.SourceLine, KeywordMatch[]>> EnumerateLineTokens(int lineOwnerState, int startColumn, List<Tokenizer.SourceLine> Matches = null)
		{
			KeywordKind state = KeywordKind.Whitespace;
			int startLine = lineOwnerState;
			if (startLine == -1)
			{
				startLine = m_Line;
				state = m_LineState;
			}
			else
			{
				try
				{
					state = CppColorizer.StateToKind(m_Buffer.GetLineLength(startLine));
				}
				catch
				{
				}
			}

			for (int line = startLine; line < m_LineCount; line++)
			{
				string text;
				// Blanking the text before startColumn with spaces ignores that text while keeping
				// token columns aligned with the real line.
				if (line == startLine && startColumn != -1)
					text = new string(' ', startColumn) + GetLineText(line).Substring(startColumn);
				else
					text = GetLineText(line);

				Tokenizer.SourceLine sourceLine = new Tokenizer.SourceLine() { Line = line, Text = text };
				KeywordMatch[] tokens = m_Colorizer.TokenizeLine(text, ref state, m_NotBuilt);
				if (tokens != null && tokens.Length != 0)
				{
					if (Matches != null && tokens[0].Kind == KeywordKind.Preprocessor)
						Matches.Add(sourceLine);
					KeywordMatch last = tokens[tokens.Length - 1];
					// A last token that is a lone backslash marks the line as continuing onto the
					// next.
					if (last.GetLength() == 1 && last.Start < text.Length && text[last.Start] == '\\')
						sourceLine.IsContinued = true;
					if (last.Kind == KeywordKind.Comment && last.GetLength() >= 2 && last.End <= text.Length && text[last.Start + 1] != '/')
					{
						if (text[last.End - 2] != '*' || text[last.End - 1] != '/')
							sourceLine.IsContinued = true;
					}
				}
				yield return new KeyValuePair<Tokenizer.SourceLine, KeywordMatch[]>(sourceLine, tokens);
			}
		}
	}

	/// <summary>
	/// Collects token ranges, each flagged as a marker or not, for later lookup by token.
	/// </summary>
	public class ConditionalBlockTracker
	{
		public SourceCoordinates RangeStart;
		public SourceCoordinates RangeEnd;

		/// <summary>
		/// Marker entries are always returned; other entries only when they are on the token's line
		/// and overlap its columns. Touching counts: a range over columns 4..8 matches a token at
		/// 8..10, because an endColumn equal to the token start is kept.
		/// </summary>
		internal TextRange[] GetOverlappingRanges(LineToken token)
		{
			List<TextRange> result = new List<TextRange>();
			for (int i = 0; i < entries.Count; i++)
			{
				if (!entries[i].IsMarker)
				{
					TrackedEntry entry = entries[i];
					if (entry.Range == null || entry.Range.startLine != token.Line || entry.Range.endColumn < token.Token.Start || entry.Range.startColumn >= token.Token.End)
						continue;
				}
				result.Add(entries[i].Range);
			}
			return result.ToArray();
		}

		/// <summary>
		/// Locations without a file or line are ignored, so entries added here always carry a
		/// range.
		/// </summary>
		internal void AddRange(Tokenizer.TokenLocation source, bool isMarker)
		{
			if (source.File == null || source.Line == null)
				return;
			entries.Add(new TrackedEntry(source, isMarker));
		}

		internal TextRange[] GetAllRanges()
		{
			List<TextRange> result = new List<TextRange>();
			for (int i = 0; i < entries.Count; i++)
			{
				if (entries[i].Range != null)
					result.Add(entries[i].Range);
			}
			return result.ToArray();
		}

		public List<TrackedEntry> entries = new List<TrackedEntry>();

		public struct TrackedEntry
		{
			public bool IsMarker;
			public TextRange Range;

			public TrackedEntry(Tokenizer.TokenLocation source, bool isMarker)
			{
				IsMarker = isMarker;
				Range = ToTextRange(source);
			}
		}
	}

	/// <summary>
	/// A token paired with its line number; ranges and coordinates built from it stay on that one
	/// line.
	/// </summary>
	public struct LineToken
	{
		public int Line;
		public KeywordMatch Token;

		public TextRange ToRange()
		{
			return new TextRange() { startLine = Line, endLine = Line, startColumn = Token.Start, endColumn = Token.End };
		}

		public SourceCoordinates Start
		{
			get { return new SourceCoordinates(Line, Token.Start); }
		}

		public SourceCoordinates End
		{
			get { return new SourceCoordinates(Line, Token.End); }
		}
	}

	public enum DirectiveKind
	{
		None = 0,
		If = 1,
		EndIf = 2,
		Else = 3,
	}
}

/// <summary>
/// Inserts the matching closer after an opener is typed, overtypes that closer when the user types
/// it, and deletes it when its opener is backspaced away.
/// </summary>
class AutoCloseBracketHandler
{
	bool m_IsEnabled;

	public void OnTypedChar(IVsTextView view, char inp, ITextBuffer buffer)
	{
		if (m_VocalChars != null && m_Closeouts != null)
		{
			// Stale entries are those whose opener was deleted, as flagged by UpdateAfterEdit.
			// Each one is dropped. If the key was backspace and the caret sits one column left of
			// the recorded closer position, that lone closer is deleted too.
			for (int j = 0; j < m_Ranges.Count; j++)
			{
				SourceCoordinates caret = new SourceCoordinates(-1, -1);
				if (m_Ranges[j].IsStale)
				{
					ErrorHandler.ThrowOnFailure(view.GetCaretPos(out caret.Line, out caret.CharOffset));
					SourceCoordinates closePos = m_Ranges[j].EndPosition;
					closePos.CharOffset--;
					m_Ranges.RemoveAt(j--);
					if (inp == '\b' && caret == closePos)
						view.ReplaceTextOnLine(caret.Line, caret.CharOffset, 1, "", 0);
				}
			}

			// Overtype: a closer typed just before a tracked closer leaves two identical
			// characters. The typed one at col-1 is removed and the caret is set to col, just past
			// the surviving closer. A mismatch stops the scan.
			if (m_Closeouts.IndexOf(inp) != -1)
			{
				int line, col;
				ErrorHandler.ThrowOnFailure(view.GetCaretPos(out line, out col));
				SourceCoordinates target = new SourceCoordinates(line, col);
				for (int j = 0; j < m_Ranges.Count; j++)
				{
					if (m_Ranges[j].EndPosition == target && col > 0)
					{
						string text = buffer.GetText(line, col - 1, line, col + 1);
						if (text == null || text.Length != 2 || text[0] != inp || text[1] != inp)
							break;
						m_Ranges.RemoveAt(j);
						view.ReplaceTextOnLine(line, col - 1, 1, "", 0);
						view.SetCaretPos(line, col);
						j--;
					}
				}
			}

			int index = m_VocalChars.IndexOf(inp);
			if (index >= 0 && index < m_Closeouts.Length)
			{
				int caretLine, caretCol;
				ErrorHandler.ThrowOnFailure(view.GetCaretPos(out caretLine, out caretCol));
				string lineText = buffer.GetLine(caretLine);
				// Text after the caret blocks insertion unless IsEnabled is set. A tracked closer
				// as the first non-blank character does not count as text.
				bool textFollows = false;
				for (int i = caretCol; i < lineText.Length; i++)
				{
					if (lineText[i] != ' ' && lineText[i] != '\t')
					{
						bool isTrackedCloser = false;
						if (m_Closeouts.IndexOf(lineText[i]) != -1)
						{
							SourceCoordinates pos = new SourceCoordinates(caretLine, i);
							foreach (PairedCharacter range in m_Ranges)
							{
								if (range.EndPosition == pos)
								{
									isTrackedCloser = true;
									break;
								}
							}
						}
						if (isTrackedCloser)
							break;
						textFollows = true;
						break;
					}
				}

				if (!textFollows || IsEnabled)
				{
					// The token kind at the caret decides whether to insert. It inserts for an
					// include path just opened with '<' or '"', for an operator context with any
					// opener but '<', or for a char or string literal that starts with the quote
					// just typed.
					ClassifiedToken token = buffer.GetToken(caretLine, caretCol);
					KeywordKind kind = CppColorizer.StateToKind(token.depth);
					if (kind == KeywordKind.IncludePath && token.start == caretCol - 1)
					{
						if (inp == '<' || inp == '"')
						{
							InsertClosingChar(view, caretLine, caretCol, index);
							return;
						}
					}
					else
					{
						if (kind == KeywordKind.Operator && inp != '<')
						{
							InsertClosingChar(view, caretLine, caretCol, index);
							return;
						}
						if (kind == KeywordKind.CharLiteral || kind == KeywordKind.StringLiteral)
						{
							if (token.start == caretCol - 1)
							{
								if (inp == '\'' || inp == '"')
									InsertClosingChar(view, caretLine, caretCol, index);
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Does nothing at column 0. The closer goes in at the caret, the caret is put back between the
	/// pair, and the pair is recorded with the opener at col-1 and the closer at col.
	/// </summary>
	void InsertClosingChar(IVsTextView view, int line, int col, int index)
	{
		if (col <= 0)
			return;
		view.ReplaceTextOnLine(line, col, 0, new string(m_Closeouts[index], 1), 1);
		view.SetCaretPos(line, col);
		m_Ranges.Add(new PairedCharacter() { StartPosition = new SourceCoordinates(line, col - 1), EndPosition = new SourceCoordinates(line, col), TypedIndex = index });
	}

	/// <summary>
	/// a is the start of the edit, c its old end and b its new end. Deleting exactly the opener (a
	/// at the start, c one column later at the end, b equal to a) marks the entry stale for
	/// OnTypedChar. Any other edit drops a live entry unless the edit starts after the opener and
	/// ends no later than the closer.
	/// </summary>
	internal void UpdateAfterEdit(SourceCoordinates a, SourceCoordinates c, SourceCoordinates b)
	{
		for (int j = 0; j < m_Ranges.Count; j++)
		{
			if (a == m_Ranges[j].StartPosition && c == m_Ranges[j].EndPosition && b == a && c.Line == a.Line && c.CharOffset == a.CharOffset + 1)
			{
				m_Ranges[j].IsStale = true;
			}
			else
			{
				if (!m_Ranges[j].IsStale)
				{
					if (!(a > m_Ranges[j].StartPosition) || c > m_Ranges[j].EndPosition)
					{
						m_Ranges.RemoveAt(j--);
						continue;
					}
				}
				// A shift on the same line keeps the closer's distance from the edit end. For a
				// range (3,4)-(3,5), typing at (3,5) gives a=c=(3,5) and b=(3,6), so the end
				// becomes (3,6+0). On other lines only the line number moves, by b.Line - c.Line.
				if (c.Line == m_Ranges[j].EndPosition.Line)
				{
					m_Ranges[j].EndPosition.Line = b.Line;
					m_Ranges[j].EndPosition.CharOffset = b.CharOffset + (m_Ranges[j].EndPosition.CharOffset - c.CharOffset);
				}
				else
					m_Ranges[j].EndPosition.Line = b.Line + (m_Ranges[j].EndPosition.Line - c.Line);
			}
		}
	}

	/// <summary>
	/// When true, closers are inserted even when text follows the caret.
	/// </summary>
	public bool IsEnabled { get { return m_IsEnabled; } set { m_IsEnabled = value; } }

	/// <summary>
	/// Openers and closers pair by index, so '[' at index 1 pairs with ']' at index 1. Both quote
	/// characters appear in both strings.
	/// </summary>
	readonly string m_VocalChars = "([<\"'{";
	readonly string m_Closeouts = ")]>\"'}";
	List<PairedCharacter> m_Ranges = new List<PairedCharacter>();

	/// <summary>
	/// A class, so the updates made through m_Ranges[j] change the stored entry rather than a copy.
	/// </summary>
	class PairedCharacter
	{
		public SourceCoordinates StartPosition;
		public SourceCoordinates EndPosition;
		public int TypedIndex;
		public bool IsStale;
	}
}
