/*
 * Reindents C++ source in a text buffer. The code finds the enclosing scope of a position (a
 * statement, a block, a switch or a namespace), then collects the statements to format. Each
 * statement gets an indentation adjustment that reports line overrides, spacing edits and bracket
 * ranges back to a private writer. The writer then walks the target lines and turns all of that
 * into text replacements, sorted from the end of the buffer backwards. The expected order is:
 * FindScope, construction, ApplyIndent per statement (plus any MarkLine calls), then
 * ComputeIndents.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using CppEngine.Statements;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Ties one ScopeInfo and one set of formatting settings to an IndentationWriter that covers a
/// fixed line range of an editor buffer.
/// </summary>
class IndentationEngine
{
	readonly ScopeInfo Scope;
	readonly StatementFormattingSettings Settings;
	/// <summary>
	/// Receives the edits and overrides produced by ApplyIndent and MarkLine, and is read back once
	/// by ComputeIndents.
	/// </summary>
	readonly IndentationWriter StatementIndentationHelper;

	/// <summary>
	/// Orders spans by descending start line, then by descending start column. Applying
	/// replacements in that order keeps the coordinates of the spans not yet applied valid.
	/// </summary>
	public static int CompareSpansReverse(KeyValuePair<TextSpan, string> a, KeyValuePair<TextSpan, string> b)
	{
		if (a.Key.iStartLine != b.Key.iStartLine)
			return -a.Key.iStartLine.CompareTo(b.Key.iStartLine);
		return -a.Key.iStartIndex.CompareTo(b.Key.iStartIndex);
	}

	public IndentationEngine(ScopeInfo Scope, StatementFormattingSettings FormattingSettings, int StartLine, int EndLine, EditorBuffer Buffer)
	{
		this.Scope = Scope;
		this.Settings = FormattingSettings;
		// The writer builds its dynamic indent tracker only when parenthesis-based indentation is
		// on and existing parameter indentation is not kept.
		StatementIndentationHelper = new IndentationWriter(StartLine, EndLine, Buffer, FormattingSettings.Indentation.EnableParenthesisBasedIndentation && !FormattingSettings.Indentation.KeepExistingParameterIndentation);
	}

	/// <summary>
	/// Tokenizes from the scope position and returns the statements whose start is not before
	/// StartCoordinates. Collection stops at the first statement whose last range begins after
	/// EndCoordinates, so later statements are dropped even if they would fit.
	/// </summary>
	public static List<ParseTreeStatement> ComputeEdits(SourceRangeHelper.TokenizedLines txt, bool IncludeCommentsAndEmptyLines, ScopeInfo Scope, Tokenizer tokenizer, SourceCoordinates StartCoordinates, SourceCoordinates EndCoordinates, bool Typing, StatementFormattingSettings FormattingSettings, List<Tokenizer.ElementID> UpdatedElementIds = null)
	{
		IEnumerable<KeyValuePair<Tokenizer.ElementID, CharClassifier.KeywordMatch[]>> tokens = txt.EnumerateLineTokens(Scope.position.Line, Scope.position.CharOffset, UpdatedElementIds);
		List<ParseTreeStatement> rs = new List<ParseTreeStatement>();
		// While typing, the end coordinates are passed as the split point; otherwise -1 is passed
		// for both line and column.
		using (StatementsFormatter f = new StatementsFormatter(tokenizer.GetSourceLines(tokens, IncludeCommentsAndEmptyLines, true), IncludeCommentsAndEmptyLines, FormattingSettings, (StatementsFormatter.StatementCallback)null, Typing ? EndCoordinates.Line : -1, Typing ? EndCoordinates.CharOffset : -1))
		{
			f.SplitTokenSetsAroundTypingPoint = Typing;
			f.SplitTokenSetsShortSymbols = Typing;
			IEnumerable<ParseTreeStatement> e;
			// A statement scope formats every statement found. Other scopes use only the statement
			// at the formatter's position and the statements it propagates to, and return an empty
			// list if there is none.
			if (Scope.kind == ScopeKind.Statement)
				e = f.GetStatements();
			else
			{
				ParseTreeStatement s2 = f.FindStatementAt();
				if (s2 == null)
					return rs;
				e = s2.GetInstanceAndPropagatedStatements();
			}
			foreach (ParseTreeStatement s in e)
			{
				Tokenizer.TokenRange r = s.GetStartRange();
				SourceCoordinates StartRange = new SourceCoordinates(r.Line.Row, r.Columns.Start);
				if (StartCoordinates.Valid && StartRange < StartCoordinates)
					continue;

				Tokenizer.TokenRange r2 = s.GetEndRange();
				SourceCoordinates EndRange = new SourceCoordinates(r2.Line.Row, r2.Columns.Start);

				if (EndCoordinates.Valid && EndRange > EndCoordinates)
					break;
				rs.Add(s);
			}
		}
		return rs;
	}

	/// <summary>
	/// A token range with no line maps to (0,0). IsEnd selects the end column instead of the start
	/// column.
	/// </summary>
	private static SourceCoordinates GetRangeStart(Tokenizer.TokenRange r, bool IsEnd = false)
	{
		if (r.Line == null)
			return new SourceCoordinates(0, 0);
		return new SourceCoordinates(r.Line.Row, IsEnd ? r.Columns.End : r.Columns.Start);
	}

	/// <summary>
	/// Walks tokens away from the position, skipping matched brace pairs, until it reaches an
	/// unmatched "{". It then inspects the tokens before that brace to classify the scope as a
	/// switch, a namespace or a plain block.
	/// </summary>
	public static ScopeInfo FindScope(SourceRangeHelper.TokenizedLines txt, int tokenPosition, int OriginalLine)
	{
		using (IEnumerator<SourceRangeHelper.LineToken> qs = txt.EnumerateTokens(false, OriginalLine, tokenPosition, true).GetEnumerator())
		{
			SourceRangeHelper.LineToken p = default(SourceRangeHelper.LineToken);
			// Counts closing braces seen so far. A "{" met while the count is zero is the
			// unmatched opening brace, and every other "{" cancels one "}".
			int bc = 0;
			while (true)
			{
				if (!qs.MoveNext())
				{
					// Running out of tokens means no enclosing brace exists. The result is a
					// statement scope at the last token visited, or at a default token when none
					// was visited.
					return new ScopeInfo()
					{
						kind = ScopeKind.Statement,
						text = "",
						position = new SourceCoordinates(p.Line, p.Token.Offset)
					};
				}

				if (qs.Current.Token.Kind == CharClassifier.KeywordKind.Bracket)
				{
					string z = txt.GetTokenText(qs.Current);
					if (z == "}")
						bc++;
					else if (z == "{")
					{
						if (bc-- == 0)
							break;
					}
				}
				p = qs.Current;
			}

			//there are 3 situations supported here: namespace {, switch () {, plain block {
			string LineIndent = IndentationHelpers.GetIndent(txt.GetLineText(qs.Current.Line));

			// The scope text is the leading whitespace of the brace's line. isOpenEnded is true
			// when the brace is not the first non-whitespace character on that line, for example
			// in "if (x) {".
			ScopeInfo pScope = new ScopeInfo()
			{
				kind = ScopeKind.Block,
				position = new SourceCoordinates(qs.Current.Line, qs.Current.Token.Offset),
				text = LineIndent,
				isOpenEnded = qs.Current.Token.Offset != LineIndent.Length
			};

			if (!qs.MoveNext())
				return pScope;

			// A ")" right before the brace means a parenthesised header. The matching "(" is found
			// with a depth counter, and the token before it decides whether the scope is a switch.
			if (txt.GetTokenText(qs.Current) == ")")
			{
				int br = 0;
				while (true)
				{
					if (!qs.MoveNext())
						return pScope;

					if (qs.Current.Token.Kind == CharClassifier.KeywordKind.Bracket)
					{
						string z = txt.GetTokenText(qs.Current);
						if (z == ")")
							br++;
						else if (z == "(")
						{
							if (br-- == 0)
								break;
						}
					}
				}

				if (!qs.MoveNext())
					return pScope;

				if (txt.GetTokenText(qs.Current) == "switch")
					pScope.kind = ScopeKind.Switch;

				return pScope;
			}

			// namespaces can be declared like namespace a::b {
			while (true)
			{
				// Skips comments and accepts only identifiers and "::" operators (as in "namespace
				// a::b {") until "namespace" is found. Any other token leaves the scope as a plain
				// block.
				if (!qs.MoveNext())
					return pScope;
				if (qs.Current.Token.Kind != CharClassifier.KeywordKind.Comment)
				{
					if ((qs.Current.Token.Kind != CharClassifier.KeywordKind.Identifier) && (qs.Current.Token.Kind != CharClassifier.KeywordKind.Operator))
						return pScope;
					string Token = txt.GetTokenText(qs.Current);
					if ((qs.Current.Token.Kind == CharClassifier.KeywordKind.Operator) && (Token != "::"))
						return pScope;
					if (Token == "namespace")
						break;
				}
			}
			pScope.kind = ScopeKind.Namespace;
			return pScope;
		}
	}

	/// <summary>
	/// Picks the extra tab count from the scope kind and lets the statement adjust its indentation
	/// through the writer.
	/// </summary>
	public void ApplyIndent(ParseTreeStatement s)
	{
		int ExtraTabs;
		switch (Scope.kind)
		{
			case ScopeKind.Switch:
				// For example, with both case settings on, a switch scope gets 2 extra tabs. Block
				// and namespace contents get 1 only when braces themselves are not indented.
				ExtraTabs = (Settings.Indentation.IndentCaseContents ? 1 : 0) + (Settings.Indentation.IndentCaseLabels ? 1 : 0);
				break;
			case ScopeKind.Block:
				ExtraTabs = (Settings.Indentation.IndentBlockContents && !Settings.Indentation.IndentBraces) ? 1 : 0;
				break;
			case ScopeKind.Namespace:
				ExtraTabs = (Settings.Indentation.IndentNamespaceContents && !Settings.Indentation.IndentBraces) ? 1 : 0;
				break;
			default:
				ExtraTabs = 0;
				break;
		}
		s.AdjustIndentation(Settings, ExtraTabs, StatementIndentationHelper);
	}

	/// <summary>
	/// The scope's leading whitespace is the base indent that every override and indent edit is
	/// counted from.
	/// </summary>
	public List<KeyValuePair<TextSpan, string>> ComputeIndents(ITextBuffer txt, int _SingleTabLength, bool useMixedMode)
	{
		return StatementIndentationHelper.BuildEdits(txt, Scope.text, _SingleTabLength, useMixedMode, Settings.Indentation.UseNewIndentationEngine);
	}

	/// <summary>
	/// A negative shift becomes int.MinValue. For such a line the line enumerators yield an empty
	/// desired indent unless an enclosing block range supplies a prefix.
	/// </summary>
	internal void MarkLine(int Line)
	{
		StatementIndentationHelper.SetIndentOverride(Line, int.MinValue);
	}

	/// <summary>
	/// Collects per-line tab overrides, in-line spacing, newline and indent edits, and bracket
	/// ranges. BuildEdits turns them into buffer replacements.
	/// </summary>
	private class IndentationWriter : IIndentListener
	{
		readonly int m_StartLine;
		readonly int m_EndLine;
		readonly EditorBuffer m_Buffer;
		readonly bool m_CountWholeTextLikeTyping;

		public IndentationWriter(int StartLine, int EndLine, EditorBuffer Buffer, bool CountWholeTextLikeTyping)
		{
			m_StartLine = StartLine;
			this.m_EndLine = EndLine;
			this.m_Buffer = Buffer;
			this.m_CountWholeTextLikeTyping = CountWholeTextLikeTyping;
		}

		/// <summary>
		/// Indexed by line minus m_StartLine. A value of -1 means no override, int.MinValue marks a
		/// line, and values 0 and above are tab counts over the initial indent.
		/// </summary>
		List<int> m_Tabs = new List<int>();
		List<IndentRange> m_Ranges = new List<IndentRange>();
		List<IndentEdit> m_Edits = new List<IndentEdit>();

		enum EditKind
		{
			Spacing,
			Newline,
			Indent
		}

		/// <summary>
		/// Spacing replaces whitespace inside a line, Newline joins a line to the previous one, and
		/// Indent breaks a line before a token. isPrefixEdit means the whitespace before the
		/// position is replaced rather than the whitespace after it.
		/// </summary>
		struct IndentEdit
		{
			public EditKind kind;
			public SourceCoordinates position;
			public bool isPrefixEdit;
			public string newText;
			public int indentCount; // this is only for Indent edit type

			public static int CompareByPosition(IndentEdit a, IndentEdit b)
			{
				if (a.position == b.position)
					return 0;
				if (a.position < b.position)
					return -1;
				return 1;
			}
		}

		/// <summary>
		/// trimmedText holds the line's leading whitespace and indentedText the whitespace it
		/// should get. overrideIndent is the m_Tabs value for the line.
		/// </summary>
		struct IndentedLine
		{
			public int lineNumber;
			public string sourceText;
			public string indentedText;
			public string trimmedText;
			public int overrideIndent;
		}

		public EditorBuffer Buffer
		{
			get
			{
				return m_Buffer;
			}
		}

		/// <summary>
		/// A token that starts its line gets a Newline edit, which joins it to the previous line.
		/// Other tokens get a Spacing edit, skipped when the whitespace before them already equals
		/// the requested text.
		/// </summary>
		public void AddLeadingEdit(Tokenizer.TokenRange StartToken, string AdditionalTab)
		{
			if (StartToken.Line == null)
				return;

			if (!StartToken.IsFirstOnLine && (StartToken.Whitespace == AdditionalTab))
				return;
			if (StartToken.IsFirstOnLine)
				m_Edits.Add(new IndentEdit() { kind = EditKind.Newline, position = GetRangeStart(StartToken, false), isPrefixEdit = true, newText = AdditionalTab });
			else
				m_Edits.Add(new IndentEdit() { kind = EditKind.Spacing, position = GetRangeStart(StartToken, false), isPrefixEdit = true, newText = AdditionalTab });
		}

		/// <summary>
		/// Records the whitespace after the token's end column, replaced with AdditionalTab.
		/// </summary>
		public void AddTrailingEdit(Tokenizer.TokenRange EndToken, string AdditionalTab)
		{
			if (EndToken.Line == null)
				return;

			m_Edits.Add(new IndentEdit() { kind = EditKind.Spacing, position = GetRangeStart(EndToken, true), isPrefixEdit = false, newText = AdditionalTab });
		}

		/// <summary>
		/// A token that already starts its line only needs a tab override. A token in mid-line gets
		/// an Indent edit, which breaks the line before it.
		/// </summary>
		public void AddIndentEdit(Tokenizer.TokenRange Token, int Shift)
		{
			if (Token.Line == null)
				return;

			if (Token.IsFirstOnLine)
			{
				SetIndentOverrideFromNode(Token, Shift);
				return;
			}
			m_Edits.Add(new IndentEdit() { kind = EditKind.Indent, position = GetRangeStart(Token, false), isPrefixEdit = true, indentCount = Shift });
		}

		/// <summary>
		/// Lines before m_StartLine are ignored. The list grows with -1 entries up to the index, so
		/// gaps read as no override.
		/// </summary>
		public void SetIndentOverride(int Line, int Shift)
		{
			int ArrayIndex = Line - m_StartLine;
			if (ArrayIndex < 0)
				return;
			while (m_Tabs.Count <= ArrayIndex)
				m_Tabs.Add(-1);
			if (Shift < 0)
				Shift = int.MinValue;
			m_Tabs[ArrayIndex] = Shift;
		}

		public void SetIndentOverrideFromNode(Tokenizer.TokenRange Token, int Shift)
		{
			if ((Token.Line == null) || !Token.IsFirstOnLine)
				return;
			SetIndentOverride(Token.Line.Row, Shift);
		}

		/// <summary>
		/// Ranges with an invalid opening or closing token are ignored.
		/// </summary>
		public void AddScopeRange(Tokenizer.TokenRange OpeningToken, Tokenizer.TokenRange ClosingToken, bool IsBlock)
		{
			if (!OpeningToken.IsValid() || !ClosingToken.IsValid())
				return;
			m_Ranges.Add(new IndentRange(OpeningToken, ClosingToken, IsBlock));
		}

		/// <summary>
		/// Edits are sorted by position so each line's edits are consumed in order by the shared
		/// index ind. Ranges are sorted by start so the tracker can push them in one pass.
		/// </summary>
		public List<KeyValuePair<TextSpan, string>> BuildEdits(ITextBuffer txt, string InitialIndent, int SingleTabLength, bool UseMixed, bool UseNewIndentationEngine)
		{
			List<KeyValuePair<TextSpan, string>> rs = new List<KeyValuePair<TextSpan, string>>();
			m_Edits.Sort(new Comparison<IndentEdit>(IndentEdit.CompareByPosition));
			m_Ranges.Sort(new Comparison<IndentRange>(IndentRange.CompareByStart));
			DynamicIndentTracker Tracker = m_CountWholeTextLikeTyping ? new DynamicIndentTracker(m_Ranges, SingleTabLength, UseMixed) : null;
			int ind = 0;
			IEnumerable<IndentedLine> Lines;
			if (UseNewIndentationEngine)
				Lines = CollectLines(txt, InitialIndent, SingleTabLength, UseMixed);
			else
				Lines = EnumerateLines(txt, InitialIndent, SingleTabLength, UseMixed);

			foreach (IndentedLine l in Lines)
			{
				int pos = 0;
				bool IgnoreIndentationChange = false;
				string NewIndent = l.indentedText;
				if (Tracker != null)
					Tracker.PushScope(l.lineNumber, l.trimmedText.Length, l.overrideIndent, ref NewIndent);

				while ((ind < m_Edits.Count) && (m_Edits[ind].position.Line == l.lineNumber))
				{
					IndentEdit Edit = m_Edits[ind];
					int Fin;
					int Start;
					// For a prefix edit, the span runs back from the token over spaces and tabs.
					// For example, "a  =b" with the edit at column 3 gives Fin 1 and Start 3.
					if (Edit.isPrefixEdit)
					{
						Start = Edit.position.CharOffset;
						Fin = Edit.position.CharOffset;
						for (; Fin > 0; Fin--)
						{
							if (l.sourceText[Fin - 1] != ' ' && l.sourceText[Fin - 1] != '\t')
								break;
						}
					}
					else
					{
						Fin = Edit.position.CharOffset;
						Start = Fin;
						for (; Start < l.sourceText.Length; Start++)
						{
							if (l.sourceText[Start] != ' ' && l.sourceText[Start] != '\t')
								break;
						}
					}

					// An edit whose span begins before the end of the previous applied span on
					// this line is skipped, so two replacements never overlap.
					if (Fin >= pos)
					{
						pos = Start;
						string Missing = l.sourceText.Substring(Fin, Start - Fin);
						switch (Edit.kind)
						{
							case EditKind.Spacing:
								// Only whitespace past the line's indent is changed, and only when
								// it differs. A line end with no whitespace is skipped, so no
								// trailing spaces are added.
								if ((Missing != Edit.newText) && (Fin >= l.trimmedText.Length) && ((Fin < l.sourceText.Length) || (Missing != "")))
								{
									rs.Add(new KeyValuePair<TextSpan, string>(new TextSpan() { iStartLine = l.lineNumber, iEndLine = l.lineNumber, iStartIndex = Fin, iEndIndex = Start }, Edit.newText == null ? "" : Edit.newText));
									if (Tracker != null)
										Tracker.AdjustForEdit(Fin, Start - Fin, Edit.newText == null ? 0 : Edit.newText.Length);
								}
								break;
							case EditKind.Newline:
								// Applies only when the token is preceded by nothing but
								// whitespace. The span runs from the last non-whitespace character
								// of the previous line to the token, joining the two lines. The
								// line's own indent change is then suppressed.
								if ((l.lineNumber > 0) && (Fin == 0))
								{
									string PreviousLine = txt.GetLine(l.lineNumber - 1);
									int Wrong = PreviousLine.Length;
									while (Wrong > 0)
									{
										if ((PreviousLine[Wrong - 1] != '\t') && (PreviousLine[Wrong - 1] != ' '))
											break;
										Wrong--;
									}
									rs.Add(new KeyValuePair<TextSpan, string>(new TextSpan() { iStartLine = l.lineNumber - 1, iEndLine = l.lineNumber, iStartIndex = Wrong, iEndIndex = Start }, Edit.newText == null ? "" : Edit.newText));
									if (Tracker != null)
										Tracker.RestoreScope(Wrong, Start, Edit.newText == null ? 0 : Edit.newText.Length);
									IgnoreIndentationChange = true;
								}
								break;
							case EditKind.Indent:
								// For example, an indentCount of 2 adds two tab steps to the scope
								// indent. The span is replaced by the buffer's newline plus that
								// indent.
								string Indent = InitialIndent;
								for (int rvr = 0; rvr < Edit.indentCount; rvr++)
									IndentationHelpers.IncreaseIndent(ref Indent, SingleTabLength, UseMixed);
								if (Tracker != null)
									Tracker.ReplaceScope(Fin, Start - Fin, Edit.indentCount, ref Indent);
								rs.Add(new KeyValuePair<TextSpan, string>(new TextSpan() { iStartLine = l.lineNumber, iEndLine = l.lineNumber, iStartIndex = Fin, iEndIndex = Start }, txt.GetNewLine(l.lineNumber) + Indent));
								break;
						}
					}
					ind++;
				}
				if (Tracker != null)
					Tracker.FinishLine(l.lineNumber);
				// Whitespace-only lines have trimmedText equal to sourceText and are never
				// reindented here.
				if (!IgnoreIndentationChange && (NewIndent != l.trimmedText) && (l.trimmedText != l.sourceText))
					rs.Add(new KeyValuePair<TextSpan, string>(new TextSpan() { iStartLine = l.lineNumber, iEndLine = l.lineNumber, iStartIndex = 0, iEndIndex = l.trimmedText.Length }, NewIndent));
			}
			rs.Sort(new Comparison<KeyValuePair<TextSpan, string>>(CompareSpansReverse));
			return rs;
		}

		/// <summary>
		/// Yields each line lazily with its current and desired indent. CollectLines builds the
		/// same values eagerly into a list.
		/// </summary>
		private IEnumerable<IndentedLine> EnumerateLines(ITextBuffer txt, string InitialIndent, int SingleTabLength, bool UseMixed)
		{
			string PreviousIndent = null;
			string PreviousDesiredIndent = null;
			string Indent = null;
			string DesiredIndent = null;
			int LineCount = this.m_EndLine - this.m_StartLine + 1;
			for (int i = 0; i < LineCount; i++)
			{
				string Body = txt.GetLine(i + this.m_StartLine);
				string LineIndent = IndentationHelpers.GetIndent(Body);
				bool TryToFix = false;
				int ForceTabs = i < m_Tabs.Count ? m_Tabs[i] : -1;
				// A blank line whose whitespace differs from the last content line's indent is
				// passed through with its own whitespace as the desired indent, so no change
				// results.
				if ((Body.Trim(new[] { ' ', '\t' }) == "") && (LineIndent != Indent))
				{
					yield return new IndentedLine() { lineNumber = this.m_StartLine + i, indentedText = LineIndent, trimmedText = LineIndent, sourceText = Body, overrideIndent = ForceTabs };
				}
				else
				{
					Indent = LineIndent;
					// An override of 0 or more gives the initial indent plus that many tab steps,
					// regardless of the line's current text.
					if (ForceTabs >= 0)
					{
						DesiredIndent = InitialIndent;
						int FinalTabs = m_Tabs[i];
						if (FinalTabs > 0)
						{
							for (int j = 0; j < FinalTabs; j++)
								IndentationHelpers.IncreaseIndent(ref DesiredIndent, SingleTabLength, UseMixed);
						}
					}
					else
					{
						// Without an override, the first line keeps its indent. Later lines call
						// TranslateIndent with the previous line's original and desired indent, so
						// the new indent is worked out relative to the line before.
						if (PreviousIndent == null || PreviousDesiredIndent == null)
							DesiredIndent = Indent;
						else
							DesiredIndent = IndentationHelpers.TranslateIndent(PreviousIndent, Indent, PreviousDesiredIndent, SingleTabLength, UseMixed);
						if (ForceTabs == int.MinValue)
							TryToFix = true;
					}

					if (TryToFix)
						yield return new IndentedLine() { lineNumber = this.m_StartLine + i, indentedText = "", trimmedText = Indent, sourceText = Body, overrideIndent = ForceTabs };
					else
						yield return new IndentedLine() { lineNumber = this.m_StartLine + i, indentedText = DesiredIndent, trimmedText = Indent, sourceText = Body, overrideIndent = ForceTabs };
				}
				PreviousIndent = Indent;
				PreviousDesiredIndent = DesiredIndent;
			}
		}

		/// <summary>
		/// Keep this in step with EnumerateLines. BuildEdits picks between the two by the
		/// UseNewIndentationEngine setting.
		/// </summary>
		private IEnumerable<IndentedLine> CollectLines(ITextBuffer txt, string InitialIndent, int SingleTabLength, bool UseMixed)
		{
			string PreviousIndent = null;
			string PreviousDesiredIndent = null;
			string Indent = null;
			string DesiredIndent = null;
			int LineCount = this.m_EndLine - this.m_StartLine + 1;
			List<IndentedLine> rs = new List<IndentedLine>();
			int _nextI = 0;
			while (_nextI < LineCount)
			{
				string Body = txt.GetLine(_nextI + this.m_StartLine);
				string LineIndent = IndentationHelpers.GetIndent(Body);
				bool TryToFix = false;
				int ForceTabs = _nextI < m_Tabs.Count ? m_Tabs[_nextI] : -1;
				if ((Body.Trim(new[] { ' ', '\t' }) == "") && (LineIndent != Indent))
				{
					rs.Add(new IndentedLine() { lineNumber = this.m_StartLine + _nextI, indentedText = LineIndent, trimmedText = LineIndent, sourceText = Body, overrideIndent = ForceTabs });
				}
				else
				{
					Indent = LineIndent;
					if (ForceTabs >= 0)
					{
						DesiredIndent = InitialIndent;
						int FinalTabs = m_Tabs[_nextI];
						if (FinalTabs > 0)
						{
							for (int _nextJ = 0; _nextJ < FinalTabs; _nextJ++)
								IndentationHelpers.IncreaseIndent(ref DesiredIndent, SingleTabLength, UseMixed);
						}
					}
					else
					{
						if (PreviousIndent == null || PreviousDesiredIndent == null)
							DesiredIndent = Indent;
						else
							DesiredIndent = IndentationHelpers.TranslateIndent(PreviousIndent, Indent, PreviousDesiredIndent, SingleTabLength, UseMixed);
						if (ForceTabs == int.MinValue)
							TryToFix = true;
					}

					if (TryToFix)
						rs.Add(new IndentedLine() { lineNumber = this.m_StartLine + _nextI, indentedText = "", trimmedText = Indent, sourceText = Body, overrideIndent = ForceTabs });
					else
						rs.Add(new IndentedLine() { lineNumber = this.m_StartLine + _nextI, indentedText = DesiredIndent, trimmedText = Indent, sourceText = Body, overrideIndent = ForceTabs });
				}
				_nextI++;
				PreviousIndent = Indent;
				PreviousDesiredIndent = DesiredIndent;
			}
			return rs;
		}

		/// <summary>
		/// Tracks which bracket ranges are open at the current point while BuildEdits walks lines
		/// and edits. Continuation lines inside an open block range can then be aligned to the
		/// column after its opening token.
		/// </summary>
		private class DynamicIndentTracker
		{
			private List<IndentRange> m_Ranges;
			private int m_NextRange;
			private readonly bool m_UseMixed;
			private readonly int m_SingleTabLength;
			private int m_Offset;
			private int m_LineIndentLength;
			private int m_PreviousLineIndentLength;
			private string m_CurrentIndent;
			private string m_PreviousIndent;
			private Stack<IndentRange> m_Stack = new Stack<IndentRange>();
			private int m_Line = -1;
			private int m_Depth = -1;
			private int m_PreviousDepth = -1;

			public DynamicIndentTracker(List<IndentRange> Ranges, int SingleTabLength, bool UseMixed)
			{
				this.m_Ranges = Ranges;
				this.m_NextRange = 0;
				m_SingleTabLength = SingleTabLength;
				this.m_UseMixed = UseMixed;
			}

			/// <summary>
			/// Pops ranges that closed before p, then pushes every sorted range that has started by
			/// p and has not yet ended. Each one is configured with the current line's indent
			/// length, new indent, offset and depth. Ranges that ended before p are skipped.
			/// </summary>
			private void Advance(SourceCoordinates p, bool Flush)
			{
				while (m_Stack.Count > 0)
				{
					if (!(p > m_Stack.Peek().endPos))
						break;
					m_Stack.Pop();
				}

				while (m_NextRange < m_Ranges.Count)
				{
					IndentRange r = m_Ranges[m_NextRange];
					if (r.startPos > p)
						break;
					if (!(r.endPos < p))
					{
						r.Configure(m_LineIndentLength, m_CurrentIndent, m_Offset, m_Depth);
						m_Stack.Push(r);
					}
					m_NextRange++;
				}
			}

			/// <summary>
			/// Call once at the start of each line, before its edits. The enclosing-indent check
			/// uses the stack as it stood at the end of the previous line.
			/// </summary>
			public void PushScope(int Line, int IndentLength, int Depth, ref string Indent)
			{
				ApplyEnclosingIndent(Depth, ref Indent);
				m_Line = Line;
				m_PreviousIndent = m_CurrentIndent;
				m_CurrentIndent = Indent;
				m_Offset = 0;
				m_PreviousLineIndentLength = m_LineIndentLength;
				m_LineIndentLength = IndentLength;
				m_PreviousDepth = m_Depth;
				m_Depth = Depth;
				Advance(new SourceCoordinates(Line, 0), false);
			}

			/// <summary>
			/// Only a block range on top of the stack applies. Its prefix is extended by one tab
			/// step per level of depth above the range's depth; for example, a range at depth 1 and
			/// a line at depth 3 add two steps.
			/// </summary>
			private void ApplyEnclosingIndent(int Depth, ref string Indent)
			{
				if (m_Stack.Count > 0 && m_Stack.Peek().isBlock)
				{
					string Prefix = m_Stack.Peek().IndentedPrefix;
					if (Prefix != null)
					{
						int OuterDepth = m_Stack.Peek().Depth;
						if (OuterDepth != -1 && Depth > OuterDepth)
						{
							int ExtraTabs = Depth - OuterDepth;
							while (ExtraTabs-- > 0)
								IndentationHelpers.IncreaseIndent(ref Prefix, m_SingleTabLength, m_UseMixed);
						}
						Indent = Prefix;
					}
				}
			}

			/// <summary>
			/// Must be called with the line last passed to PushScope, otherwise it throws.
			/// Advancing to the line end pushes ranges opened on this line for the lines that
			/// follow.
			/// </summary>
			public void FinishLine(int LogicalRow)
			{
				if (m_Line != LogicalRow)
					throw new Exception("Dynamic indentation manager error: line mismatch");
				Advance(new SourceCoordinates(LogicalRow, int.MaxValue), true);
			}

			/// <summary>
			/// Ranges opening before the edited span are configured first with the old offset.
			/// Replacing 2 spaces with 1 then sets the offset to -1, shifting later columns left.
			/// </summary>
			public void AdjustForEdit(int StartColumn, int OldLength, int NewLength)
			{
				Advance(new SourceCoordinates(m_Line, StartColumn + OldLength), true);
				m_Offset += NewLength - OldLength;
			}

			/// <summary>
			/// The line is broken at StartColumn plus OldLength. The offset makes later columns
			/// relative to the start of the text on the new line, and the old indent and depth are
			/// kept for RestoreScope.
			/// </summary>
			public void ReplaceScope(int StartColumn, int OldLength, int Depth, ref string Indent)
			{
				Advance(new SourceCoordinates(m_Line, StartColumn + OldLength), true);
				ApplyEnclosingIndent(Depth, ref Indent);
				m_Offset = -(StartColumn + OldLength - m_LineIndentLength);
				m_PreviousIndent = m_CurrentIndent;
				m_CurrentIndent = Indent;
				m_PreviousDepth = m_Depth;
				m_Depth = Depth;
			}

			/// <summary>
			/// Maps this line's columns into the previous line after a join. For example, previous
			/// line "\tfoo" (indent 1, column 4), current "\t\t(bar" with token at 2 and empty new
			/// text, gives offset 3. A range opened after "(" then lines up at column 5.
			/// </summary>
			internal void RestoreScope(int PreviousLineColumn, int EndColumn, int NewLength)
			{
				if (m_PreviousIndent == null)
					m_CurrentIndent = "";
				else
					m_CurrentIndent = m_PreviousIndent;
				m_Depth = m_PreviousDepth;
				int Removed = EndColumn - m_LineIndentLength;
				m_Offset = PreviousLineColumn + NewLength - m_PreviousLineIndentLength - Removed;
			}
		}

		/// <summary>
		/// Spans from the end of the opening token to the start of the closing token. Configure
		/// stores the line context at the time the range is pushed.
		/// </summary>
		private class IndentRange
		{
			public readonly SourceCoordinates startPos;
			public readonly SourceCoordinates endPos;
			public Tokenizer.TokenRange openNode;
			public Tokenizer.TokenRange closeNode;
			public readonly bool isBlock;
			private string m_BaseIndent;
			private int m_Offset;
			private int m_BaseColumn;
			private int m_Depth;

			public IndentRange(Tokenizer.TokenRange OpeningToken, Tokenizer.TokenRange ClosingToken, bool IsBlock)
			{
				startPos = new SourceCoordinates(OpeningToken.Line.Row, OpeningToken.Columns.End);
				this.endPos = new SourceCoordinates(ClosingToken.Line.Row, ClosingToken.Columns.Start);
				this.openNode = OpeningToken;
				this.closeNode = ClosingToken;
				this.isBlock = IsBlock;
			}

			public static int CompareByStart(IndentRange a, IndentRange b)
			{
				if (a.startPos == b.startPos)
					return 0;
				if (a.startPos < b.startPos)
					return -1;
				return 1;
			}

			public int Depth { get { return m_Depth; } }

			internal void Configure(int BaseColumn, string BaseIndent, int Offset, int Depth)
			{
				m_BaseIndent = BaseIndent;
				m_BaseColumn = BaseColumn;
				m_Offset = Offset;
				m_Depth = Depth;
			}

			/// <summary>
			/// Gives the new indent plus spaces reaching the opening token's end, measured from the
			/// original indent and corrected by the offset. For example, base column 1, start
			/// column 5 and offset 0 yield four spaces.
			/// </summary>
			public string IndentedPrefix
			{
				get
				{
					int ExtraSpaces = startPos.CharOffset - m_BaseColumn + m_Offset;
					if (ExtraSpaces <= 0)
						return m_BaseIndent;
					return m_BaseIndent + new string(' ', ExtraSpaces);
				}
			}
		}
	}

	/// <summary>
	/// Result of FindScope. text is the indent of the brace's line and position is the brace, or,
	/// for statement scopes, the last token scanned.
	/// </summary>
	public struct ScopeInfo
	{
		public ScopeKind kind;
		public string text;
		public bool isOpenEnded;
		public SourceCoordinates position;
	}

	public enum ScopeKind
	{
		Unknown,
		Block,
		Statement,
		Switch,
		Namespace
	}
}
