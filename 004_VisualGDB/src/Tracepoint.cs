/*
 * Parses a tracepoint macro call from source lines and builds editor edits that rewrite it. Create
 * lexes up to ten lines with EnumerateTokens. Parse then walks the tokens in a fixed order: a
 * marker identifier, an opening bracket, top-level comma-separated segments built with
 * SegmentBuilder, and the matching closing bracket. ParseState sorts those segments into name,
 * condition, format and argument slots, and the private constructor copies them into read-only
 * fields. The editing methods never change the object; each returns DocumentRun edits or an
 * EditResult whose ranges refer to the text as it was parsed.
 */
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
///  Represents a parsed GDB tracepoint.
/// </summary>
public class Tracepoint : SignatureHelp
{
	/// <summary>
	/// Every token kept by Parse, in source order: the marker, the brackets, the segments and the
	/// top-level commas. Whitespace and comments are not included.
	/// </summary>
	public readonly Tracepoint.Part[] Parts;
	/// <summary>
	/// Set when the closing line has tokens after the closing bracket other than whitespace,
	/// comments or ";". DeleteTracepoint refuses to run when it is set.
	/// </summary>
	private readonly bool lineHasOtherCode;

	/// <summary>
	/// Each is null when absent. Name is set only for the unprefixed marker. Condition is the first
	/// segment for the prefixed marker and the second for the unprefixed one. Format is the segment
	/// after Condition.
	/// </summary>
	public readonly Part Keyword, OpenBracket, CloseBracket, Name, Condition, Format;
	/// <summary>
	/// Every segment after Format, in order. Index 0 is the first value the format string consumes.
	/// </summary>
	public readonly Tracepoint.Argument[] Arguments;


	/// <summary>
	/// The parser's slots sit one position ahead of these fields: its Condition slot holds the
	/// name, its Format slot the condition and its Extra slot the format string. state is taken by
	/// ref, so the struct is not copied.
	/// </summary>
	private Tracepoint(ref ParseState state, bool hasOtherCode)
	{
        this.Parts = state.Tokens.ToArray();
		this.lineHasOtherCode = hasOtherCode;
        this.Keyword = state.Head;
        this.OpenBracket = state.OpenParen;
        this.CloseBracket = state.CloseParen;
        this.Name = state.Condition;
        Condition = state.Format;
        this.Format = state.Extra;
        this.Arguments = state.Arguments.ToArray();
	}

	public string ConditionText
	{
		get
		{
			return Condition?.Text;
		}
	}
	public string FormatText
	{
		get
		{
			if (this.Format == null)
			{
				return null;
			}
			// The text is the format segment's tokens joined without the whitespace between them.
			string text = this.Format.Text;
			// Strips one pair of surrounding quotes, so "\"x=%d\"" gives x=%d. A lone quote
			// character or unquoted text is returned unchanged.
			if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
			{
				return text.Substring(1, text.Length - 2);
			}
			return text;
		}
	}
	public string[] ArgumentTexts
	{
		get
		{
			// Builds a new array on every access.
			return Arguments
				.Select(arg => arg.Text)
				.ToArray();
		}
	}

	/// <summary>
	/// Returns no edits when the text already equals ConditionText, which includes null against an
	/// absent condition. Otherwise one run replaces the condition's range.
	/// </summary>
	public DocumentRun[] UpdateCondition(string condition)
	{
		if (condition == ConditionText)
		{
			return new DocumentRun[0];
		}
		if (Condition == null)
		{
			throw new InvalidOperationException("Cannot find condition expression to edit");
		}
		return new[]
		{
			new DocumentRun(Condition.Range, condition, ContentFormat.DefaultEditFlags)
		};
	}

	/// <summary>
	/// Drops spaces and tabs so that "a + b" and "a+b" compare equal, and maps null to the empty
	/// string. Argument texts already lack whitespace between tokens, so this mostly affects the
	/// expression passed in and spaces inside single tokens.
	/// </summary>
	private static string Normalize(string text)
	{
		if (text == null)
		{
			return "";
		}
		return text.Replace(" ", "").Replace("\t", "");
	}

	/// <summary>
	/// Returns the first argument that equals expression after Normalize is applied to both. index
	/// is -1 when none matches.
	/// </summary>
	public bool FindArgument(string expression, out int index)
	{
		string normalized = Tracepoint.Normalize(expression);
		string[] arguments = this.ArgumentTexts;
		for (int i = 0; i < arguments.Length; i++)
		{
			if (Tracepoint.Normalize(arguments[i]) == normalized)
			{
				index = i;
				return true;
			}
		}
		index = -1;
		return false;
	}

	/// <summary>
	/// Arguments that are equal after normalizing collapse to one entry.
	/// </summary>
	public HashSet<string> GetArgumentSet()
	{
		HashSet<string> result = new HashSet<string>();
		string[] arguments = this.ArgumentTexts;
		for (int i = 0; i < arguments.Length; i++)
		{
			string argument = arguments[i];
			result.Add(Tracepoint.Normalize(argument));
		}
		return result;
	}

	/// <summary>
	/// Adds one placeholder to the format string and one expression to the argument list for each
	/// variable. The returned ranges cover each placeholder's conversion letters, not the %. A null
	/// or empty array gives no edits.
	/// </summary>
	public EditResult ReplaceVariables(CppLanguageContext[] variables)
	{
		if (variables == null || variables.Length == 0)
		{
			return new EditResult(new DocumentRun[0], new SourceRange[0]);
		}
		// Built once for both branches, e.g. ", x, y" for two variables.
		string argumentList = ", " + string.Join(", ", variables.Select(v => v.Expression).ToArray<string>());
		int offset = 0;
		SourceCoordinates anchor;
		// With no format string, the edit inserts `, "` right after the condition. The first
		// placeholder therefore starts three characters past the anchor.
		if (this.Format == null)
		{
			if (Condition == null || this.CloseBracket == null)
			{
				throw new InvalidOperationException("Cannot find condition or brackets in empty tracepoint.");
			}
			anchor = Condition.Range.ExclusiveEnd;
			offset += 3;
		}
		else
		{
			SourceCoordinates formatEnd = this.Format.Range.ExclusiveEnd;
			// Anchors on the closing quote of the existing format so the new placeholders land
			// just inside it. This assumes the format token ends with a quote.
			anchor = formatEnd.WithCharDelta(-1);
		}
		StringBuilder formatString = new StringBuilder();
		List<SourceRange> placeholders = new List<SourceRange>();
		int i;
		for (i = 0; i < variables.Length; i++)
		{
			// Uses the format letters of a primitive type. It falls back to "d" for any other type
			// or when that Format is null.
			string placeholder = "%" + ((variables[i].Type as PrimitiveSimpleType)?.Format ?? "d");
			// Ranges are offsets on the anchor's line. Example: with the closing quote at column
			// 19, "%d" is inserted at 19, so its range runs from column 20 to 21 and covers only
			// the d. A second "%f" would get 22 to 23.
			placeholders.Add(new SourceRange(anchor.WithCharDelta(offset + 1), anchor.WithCharDelta(offset + placeholder.Length)));
			formatString.Append(placeholder);
			offset += placeholder.Length;
		}
		DocumentRun[] edits;
		if (this.Format == null)
		{
			// One insertion carries the quoted format and the argument list, e.g. `, "%d%d", x, y`
			// after the condition.
			edits = new[]
			{
				new DocumentRun(SourceRange.MakeEmpty(anchor), ", \"" + formatString.ToString() + "\"" + argumentList, ContentFormat.DefaultEditFlags),
			};
		}
		else
		{
			// Two insertions, both at parsed positions: the placeholders go before the closing
			// quote and the expressions before the closing bracket.
			SourceCoordinates closeBracketStart = this.CloseBracket.Range.InclusiveStart;
            edits = new[]
            {
				new DocumentRun(SourceRange.MakeEmpty(anchor), formatString.ToString(), ContentFormat.DefaultEditFlags),
				new DocumentRun(SourceRange.MakeEmpty(closeBracketStart), argumentList, ContentFormat.DefaultEditFlags),
			};
		}
		return new EditResult(edits, placeholders.ToArray());
	}

	/// <summary>
	/// indices are positions in Arguments. The format string is rebuilt without the specifiers that
	/// consume those arguments, and each argument is deleted together with one adjacent comma.
	/// </summary>
	public DocumentRun[] RemoveArguments(int[] indices)
	{
		if (MeldeTia.Tools.DataExtensions.IsNullOrEmpty<int>(indices))
		{
			return new DocumentRun[0];
		}
		if (this.Format == null)
		{
			throw new InvalidOperationException("Cannot delete arguments from a tracepoint with no format string.");
		}
		if (this.CloseBracket == null)
		{
			throw new InvalidOperationException("Cannot find closing bracket.");
		}
		// GetTokensToRemove may add partner indices to this set. The deletion loop below reads the
		// enlarged set, so both arguments of a two-argument specifier go together.
		HashSet<int> argumentSet = new HashSet<int>(indices);
		// FormatText has its quotes stripped; they are added back when the new text is built.
		FormatStringTokenizer.Element[] formatTokens = FormatStringTokenizer.Tokenize(this.FormatText ?? "");
		HashSet<int> tokensToRemove = Tracepoint.GetTokensToRemove(argumentSet, formatTokens);
		StringBuilder newFormat = new StringBuilder();
		int i;
		for (i = 0; i < formatTokens.Length; i++)
		{
			if (!tokensToRemove.Contains(i))
			{
				newFormat.Append(formatTokens[i].Text);
			}
		}
		// The result is always wrapped in quotes and replaces the whole format token.
		string quotedFormat = "\"" + newFormat.ToString() + "\"";
		List<DocumentRun> edits = new List<DocumentRun>
		{
			new DocumentRun(this.Format.Range, quotedFormat, ContentFormat.DefaultEditFlags)
		};
		// Out-of-range indices are skipped; the HashSet ignores repeated ones.
		foreach (int index in argumentSet)
		{
			if (index >= 0 && index < this.Arguments.Length)
			{
				Tracepoint.Argument argument = this.Arguments[index];
				// Preferably removes the comma before the argument, up to the argument's end,
				// which also takes the whitespace between them.
				if (argument.Separator != null)
				{
					Tracepoint.Part separator = argument.Separator;
					edits.Add(new DocumentRun(new SourceRange(separator.Range.InclusiveStart, argument.Range.ExclusiveEnd), "", ContentFormat.DefaultEditFlags));
				}
				else if (index + 1 < this.Arguments.Length && this.Arguments[index + 1].Separator != null)
				{
					// With no preceding comma, the argument is removed through the comma that
					// follows it.
					Tracepoint.Part nextSeparator = this.Arguments[index + 1].Separator;
					edits.Add(new DocumentRun(new SourceRange(argument.Range.InclusiveStart, nextSeparator.Range.ExclusiveEnd), "", ContentFormat.DefaultEditFlags));
				}
				else
				{
					// An argument with no comma on either side loses only its own text.
					edits.Add(new DocumentRun(argument.Range, "", ContentFormat.DefaultEditFlags));
				}
			}
		}
		return edits.ToArray();
	}

	/// <summary>
	/// Maps argument numbers to indices of format tokens to drop. argument counts the values
	/// consumed so far: one per escape token, or two when TakesTwoArguments. Example: tokens "a=",
	/// "%d", " b=", "%d" with {1}. The first %d uses 0 and is kept; the second uses 1, so tokens 3
	/// and 2 are removed, leaving "a=%d".
	/// </summary>
	private static HashSet<int> GetTokensToRemove(HashSet<int> argumentNumbers, FormatStringTokenizer.Element[] tokens)
	{
		HashSet<int> result = new HashSet<int>();
		int argument = 0;
		for (int i = 0; i < tokens.Length; i++)
		{
			FormatStringTokenizer.Element token = tokens[i];
			if (token.IsEscapeSequence)
			{
				bool remove = argumentNumbers.Contains(argument);
				if (token.TakesTwoArguments)
				{
					// Advances argument to this token's second value before testing it. The
					// argument++ below then moves past both values.
					remove |= argumentNumbers.Contains(argument = argument + 1);
				}
				if (remove)
				{
					if (token.TakesTwoArguments)
					{
						// Adds both numbers so the caller also deletes the partner argument when
						// only one was requested.
						argumentNumbers.Add(argument);
						argumentNumbers.Add(argument - 1);
					}
					result.Add(i);
					// Also drops the literal text directly before the removed specifier, such as a
					// label. Text after the specifier stays.
					if (i > 0 && !tokens[i - 1].IsEscapeSequence)
					{
						result.Add(i - 1);
					}
				}
				argument++;
			}
		}
		return result;
	}

	/// <summary>
	/// Joins part texts with nothing between them, so source whitespace and comments are absent.
	/// </summary>
	public override string ToString()
	{
		StringBuilder result = new StringBuilder();
		Tracepoint.Part[] parts = this.Parts;
		for (int i = 0; i < parts.Length; i++)
		{
			Tracepoint.Part part = parts[i];
			result.Append(part.Text);
		}
		return result.ToString();
	}

	/// <summary>
	/// Lazily lexes at most lineCount lines, yielding each token with its text and its absolute
	/// line number, counted from startLine. The lexer state is passed by ref from one line to the
	/// next, so it carries across line ends.
	/// </summary>
	private static IEnumerable<LineToken> EnumerateTokens(IEnumerable<string> lines, int startLine, int lineCount, ILogger logger)
	{
		Lexer2 lexer = new Lexer2(null, null, false);
		Lexer2.TokenType state = Lexer2.TokenType.Whitespace;
		int lineIndex = 0;
		int lineNumber = startLine;

		foreach (string line in lines)
		{
			if (lineIndex >= lineCount)
				yield break;

			if (lineIndex == 0)
			{
				if (logger?.IsActive ?? false)
					logger.Log("First Line: " + line, Constants.VerboseCategory);
			}

			Lexer2.Token[] tokens = lexer.Tokenize(line, ref state, 0);
			foreach (Lexer2.Token token in tokens)
			{
				yield return new LineToken(token, token.GetText(line), lineNumber);
			}

			lineIndex++;
			lineNumber++;
		}
	}

	/// <summary>
	/// Returns default(ParseState), which is not valid, when the first token other than whitespace
	/// or a comment is not a marker identifier. After the marker, anything but "(" ends parsing
	/// with a valid state that has no brackets or segments. If the tokens run out first, CloseParen
	/// stays null.
	/// </summary>
	private static ParseState Parse(IEnumerable<LineToken> tokens, out bool hasOtherCode)
	{
		ParseState state;
		state = default(ParseState);
		hasOtherCode = false;
		bool openBracketFound = false;
		bool closeBracketFound = false;
		// Counts every bracket kind together. Only commas at depth 1 split segments.
		int depth = 0;
		int closingLine = -1;
		SegmentBuilder segment = default(SegmentBuilder);
		Tracepoint.Part lastSeparator = null;
		foreach (LineToken token in tokens)
		{
			if (closeBracketFound)
			{
				// Only the rest of the closing line is checked; a token on a later line ends the
				// scan.
				if (token.Line > closingLine)
				{
					break;
				}
				if (token.Kind != Lexer2.TokenType.Whitespace && token.Kind != Lexer2.TokenType.Comment && token.Text != ";")
				{
					hasOtherCode = true;
				}
			}
			else if (token.Kind != Lexer2.TokenType.Whitespace && token.Kind != Lexer2.TokenType.Comment)
			{
				var tokenStart = new SourceCoordinates(token.Line, token.Token.Start);
				var tokenEnd = new SourceCoordinates(token.Line, token.Token.Start + token.Text.Length);

				var tokenRange = new SourceRange(tokenStart, tokenEnd);
				if (!state.IsValid)
				{
					if (token.Kind != Lexer2.TokenType.Identifier)
					{
						break;
					}
					bool hasName;
					if (!Markers.TryParseMarker(token.Text, out hasName))
					{
						break;
					}
					state = new ParseState(new Tracepoint.Part(tokenRange, token.Text, PartKind.Name), hasName);
				}
				else if (!openBracketFound)
				{
					if (token.Kind != Lexer2.TokenType.Bracket || token.Text != "(")
					{
						break;
					}
					Tracepoint.Part openBracket = new Tracepoint.Part(tokenRange, token.Text, PartKind.OpenBracket);
					state.OpenParen = openBracket;
					state.Add(openBracket);
					openBracketFound = true;
					depth = 1;
				}
				else if (token.Kind == Lexer2.TokenType.Bracket)
				{
					if (Lexer2.IsOpeningBracket(token.Text[0]))
					{
						depth++;
						// Inner brackets stay in the current segment, so f(a, b) is one argument
						// because its comma is at depth 2.
						segment.Append(token.Text, tokenStart, tokenEnd);
					}
					else
					{
						depth--;
						if (depth == 0)
						{
							// An empty segment, such as one between two adjacent commas, produces
							// no part. Later segments then move up into earlier slots.
							if (segment.HasText)
							{
								state.AddPart(segment.Flush(PartKind.Argument, lastSeparator));
							}
							Tracepoint.Part closeBracket = new Tracepoint.Part(tokenRange, token.Text, PartKind.CloseBracket);
							state.CloseParen = closeBracket;
							state.Add(closeBracket);
							closingLine = token.Line;
							closeBracketFound = true;
						}
						else
						{
							segment.Append(token.Text, tokenStart, tokenEnd);
						}
					}
				}
				else if (depth == 1 && token.Kind == Lexer2.TokenType.Operator && token.Text == ",")
				{
					if (segment.HasText)
					{
						state.AddPart(segment.Flush(PartKind.Argument, lastSeparator));
					}
					// Remembered so each following segment records the comma that preceded it.
					lastSeparator = new Tracepoint.Part(tokenRange, token.Text, PartKind.Separator);
					state.AddPart(lastSeparator);
				}
				else
				{
					// Tokens are joined without the whitespace between them. The range runs from
					// the first token's start to the last token's end.
					segment.Append(token.Text, tokenStart, tokenEnd);
				}
			}
		}
		return state;
	}

	/// <summary>
	/// Decomposes a tracepoint into its tokens.
	/// </summary>
	/// <returns>The parsed tracepoint, or null if the lines do not start with a tracepoint macro.</returns>
	public static Tracepoint Create(IEnumerable<string> lines, int startLine, ILogger logger)
	{
		bool hasOtherCode;
		// Reads at most ten lines from startLine, so a call whose closing bracket lies further
		// down is parsed with no CloseBracket.
		ParseState state = Parse(EnumerateTokens(lines, startLine, 10, logger), out hasOtherCode);
		if (!state.IsValid)
		{
			return null;
		}
		return new Tracepoint(ref state, hasOtherCode);
	}

	/// <summary>
	/// Accepts the same marker forms as Parse, including a numeric suffix.
	/// </summary>
	public static bool IsTracepoint(string text)
	{
		bool hasName;
		return Markers.TryParseMarker(text, out hasName);
	}

	/// <summary>
	/// Deletes whole lines: from column 0 of the marker's line to column 0 of the line after the
	/// last part, which takes the trailing line break too.
	/// </summary>
	public DocumentRun[] DeleteTracepoint()
	{
		if (this.lineHasOtherCode)
		{
			throw new InvalidOperationException("Cannot delete tracepoint because the line contains other code.");
		}
		int firstLine = this.Parts[0].Range.InclusiveStart.Line;
		int lastLine = this.Parts[this.Parts.Length - 1].Range.ExclusiveEnd.Line;
		SourceRange range = new SourceRange(new SourceCoordinates(firstLine, 0), new SourceCoordinates(lastLine + 1, 0));
		return new[]
		{
			new DocumentRun(range, "", ContentFormat.DefaultEditFlags)
		};
	}

	/// <summary>
	/// An empty or null name switches to the prefixed marker and removes the name with its comma. A
	/// non-empty name either replaces an existing name or switches to the unprefixed marker and
	/// inserts the name before the condition. The name is quoted without escaping.
	/// </summary>
	public DocumentRun[] InsertName(string name)
	{
		DocumentRun edit;
		if (string.IsNullOrEmpty(name))
		{
			if (this.Name == null)
			{
				return new DocumentRun[0];
			}
			if (Condition == null)
			{
				throw new InvalidOperationException("Cannot find separator after name token.");
			}
			// Replaces everything from the marker through the name and its comma, up to the
			// condition's start. Any numeric suffix on the marker is not kept.
			edit = new DocumentRun(new SourceRange(this.Keyword.Range.InclusiveStart, Condition.Range.InclusiveStart), "QGIGATRACEPOINT(", ContentFormat.DefaultEditFlags);
			return new[]
			{
				edit
			};
		}
		string quotedName = "\"" + name + "\"";
		if (this.Name != null)
		{
			return new[]
			{
				new DocumentRun(this.Name.Range, quotedName, ContentFormat.DefaultEditFlags)
			};
		}
		if (Condition == null)
		{
			throw new InvalidOperationException("Cannot find condition range to insert name before.");
		}
		DocumentRun insertion = new DocumentRun(new SourceRange(this.Keyword.Range.InclusiveStart, Condition.Range.InclusiveStart), "GIGATRACEPOINT(" + quotedName + ", ", ContentFormat.DefaultEditFlags);
		return new[]
		{
			insertion
		};
	}

	public static class Markers
	{
		public const string PrefixedMarker = "QGIGATRACEPOINT";
		public const string Marker = "GIGATRACEPOINT";

		/// <summary>
		/// The prefixed marker gives hasName false and the unprefixed one true. Either may be
		/// followed by nothing or by text int.TryParse accepts, so GIGATRACEPOINT2 matches while
		/// GIGATRACEPOINTX does not.
		/// </summary>
		public static bool TryParseMarker(string text, out bool hasName)
		{
			int length, number;
			if (text.StartsWith(PrefixedMarker))
			{
				length = PrefixedMarker.Length;
				if (length == text.Length || int.TryParse(text.Substring(length), out number))
				{
					hasName = false;
					return true;
				}
			}
			if (text.StartsWith(Marker))
			{
				var markerLength = Marker.Length;
				if (markerLength == text.Length || int.TryParse(text.Substring(markerLength), out number))
				{
					hasName = true;
					return true;
				}
			}
			hasName = false;
			return false;
		}
	}

	public class Part
	{
		public readonly SourceRange Range;
		public readonly string Text;
		public readonly PartKind Kind;

		public Part(SourceRange range, string text, PartKind kind)
		{
			Range = range;
			Text = text;
			Kind = kind;
		}

		public override string ToString()
		{
			return Text;
		}
	}

	public class Argument : Part
	{
		/// <summary>
		/// The top-level comma that came before this segment in the call, or null when none did.
		/// </summary>
		public readonly Part Separator;

		public Argument(SourceRange range, string text, Part separator) : base(range, text, PartKind.Argument)
		{
			this.Separator = separator;
		}
	}

	/// <summary>
	/// Pairs a lexer token with its text and absolute line number. Equality compares all three
	/// values.
	/// </summary>
	private struct LineToken : IEquatable<LineToken>
	{
		public LineToken(Lexer2.Token token, string text, int line) : this()
		{
			this.Token = token;
			this.Text = text;
			this.Line = line;
		}

		public Lexer2.Token Token { get; set; }
		public string Text { get; set; }
		public int Line { get; set; }

		public Lexer2.TokenType Kind => Token.Type;

		public override string ToString()
		{
			var str = new StringBuilder();
			str.Append("TokenWithText");
			str.Append(" { ");
			if (PrintMembers(str))
				str.Append(' ');
			str.Append('}');
			return str.ToString();
		}

		private bool PrintMembers(StringBuilder builder)
		{
			builder.Append("Token = ");
			builder.Append(Token.ToString());
			builder.Append(", Text = ");
			builder.Append(Text);
			builder.Append(", LineNumber = ");
			builder.Append(Line.ToString());
			builder.Append(", Type = ");
			builder.Append(Kind.ToString());
			return true;
		}

		public static bool operator !=(LineToken left, LineToken right)
		{
			return !(left == right);
		}

		public static bool operator ==(LineToken left, LineToken right)
		{
			return left.Equals(right);
		}

		public override int GetHashCode()
		{
			// Combines the three hashes with a fixed multiplier, consistent with Equals.
			return (EqualityComparer<Lexer2.Token>.Default.GetHashCode(Token) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Text)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(Line);
		}

		public override bool Equals(object obj)
		{
			return obj is LineToken && Equals((LineToken)obj);
		}

		public bool Equals(LineToken other)
		{
			return EqualityComparer<Lexer2.Token>.Default.Equals(Token, other.Token) && EqualityComparer<string>.Default.Equals(Text, other.Text) && EqualityComparer<int>.Default.Equals(Line, other.Line);
		}

		public void Deconstruct(out Lexer2.Token token, out string text, out int line)
		{
			token = Token;
			text = Text;
			line = Line;
		}
	}

	/// <summary>
	///  Helper used by Parse() to collect the text and range
	///  of elements inside a function call.
	/// </summary>
	private struct SegmentBuilder
	{
		/// <summary>
		/// Parse keeps this struct as a local variable, so its methods change that variable in
		/// place.
		/// </summary>
		StringBuilder builder;
		SourceCoordinates start;
		SourceCoordinates end;

		public bool HasText => builder != null && builder.Length > 0;

		public void Append(string text, SourceCoordinates start, SourceCoordinates end)
		{
			if (builder == null)
				builder = new StringBuilder();
			// start comes from the first token after a flush, while end moves with every token.
			if (builder.Length == 0)
				this.start = start;
			builder.Append(text);
			this.end = end;
		}

		public Part Flush(PartKind kind, Part separator = null)
		{
			var range = new SourceRange(start, end);
			string text = builder.ToString();
			// Keeps the StringBuilder for reuse and marks the range invalid until the next Append.
			builder.Length = 0;
			start = SourceCoordinates.Invalid;
			end = SourceCoordinates.Invalid;
			// Parse always flushes with PartKind.Argument, so every segment is an Argument
			// carrying its preceding comma, including the name, condition and format.
			if (kind == PartKind.Argument)
				return new Argument(range, text, separator);
			return new Part(range, text, kind);
		}
	}

	private struct ParseState
	{
		readonly List<Part> tokenList;
		readonly bool hasNameArgument;
		bool inArguments;

		public Part Head;
		public Part OpenParen;
		public Part CloseParen;
		public Part Condition;
		public Part Format;
		public Part Extra;
		public List<Argument> Arguments;

		public bool IsValid => Head != null;

		/// <summary>
		/// Returns a new array on each access.
		/// </summary>
		public Part[] Tokens => tokenList.ToArray();

		public ParseState(Part head, bool hasNameArgument)
		{
			tokenList = new List<Part>();
			this.hasNameArgument = hasNameArgument;
			this.inArguments = false;
			Head = head;
			OpenParen = null;
			CloseParen = null;
			Condition = null;
			Format = null;
			Extra = null;
			Arguments = new List<Argument>();

			tokenList.Add(head);
		}

		public void Add(Part part)
		{
			tokenList.Add(part);
		}

		/// <summary>
		/// Routes segments into slots in order. The first goes to Condition only when the marker
		/// carries a name, the next to Format, the next to Extra, and each later one to Arguments.
		/// Separators only go into the token list.
		/// </summary>
		public void AddPart(Part part)
		{
			tokenList.Add(part);
			if (part.Kind == PartKind.Separator)
				return;
			if (inArguments)
			{
				// The cast holds because Parse flushes every segment as an Argument.
				Arguments.Add((Argument)part);
				return;
			}
			if (hasNameArgument && Condition == null)
			{
				Condition = part;
				return;
			}
			if (Format == null)
			{
				Format = part;
				return;
			}
			Extra = part;
			inArguments = true;
		}
	}

	public enum PartKind
	{
		Name,
		OpenBracket,
		CloseBracket,
		Other,
		Keyword,
		Literal,
		Separator,
		Argument,
	}
}
