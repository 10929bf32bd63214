/*
 * Ranks the items of a completion list against the typed text, opens the completion popup, and
 * writes the chosen text back into a text view. Subclasses supply the items through the abstract
 * members. Search first orders item indices with GetSortedIndices, then gives each item a
 * MatchKind and keeps the best one as MainIndex. CreateSession reads the word at the caret, runs
 * Search on it, and either commits a single match at once or hands the result to the completion
 * provider. The nested CompletionOptions exposes the stored preferences and per-bit item filters
 * as toggles. It reruns Search for each filter text and records which filter bits occurred.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using ZalmeZa;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Editor.Coordinates;

public abstract class CompletionListBase : ICompletionSource, IDisposable
{
	/// <summary>
	/// Lower values are better ranks, and Search relies on that order when it compares with &lt;
	/// and &lt;=. Default and Unfiltered share 0, which marks an exact match or an item kept under
	/// an empty query.
	/// </summary>
	public enum MatchKind : int
	{
		Unfiltered = 0,
		Default = 0,
		StartsWith = 1,
		StartsWithIgnoreCase = 2,
		Contains = 3,
		ContainsIgnoreCase = 4,
		Subsequence = 5,
		SubsequenceIgnoreCase = 6,
		NoMatch = 7,
	}

	/// <summary>
	/// Matches holds entries in ranked order. MainIndex is a position in Matches, not an item
	/// index, and is -1 when nothing is preselected.
	/// </summary>
	public struct SearchResult
	{
		public SearchRequest Request;

		public List<MatchEntry> Matches;
		public int MainIndex;

		public bool IsSingleMatch;
		public bool HasFilter;

		/// <summary>
		/// ORs together the filter flag of every item that passed hiding and name filtering,
		/// including items then left out by FilterMask.
		/// </summary>
		public int FlagBits;

		public struct SearchRequest
		{
			public string Text;
			public bool FilterByName;
			public bool HideInaccessible;
			public bool PrioritizeNonInherited;
			public bool PrioritizeTypeMatch;
			/// <summary>
			/// A mask of 0 is widened to -1 (all bits) by Search.
			/// </summary>
			public int FilterMask;

			public SearchRequest(string text, bool filterByName, bool hideInaccessible, bool prioritizeNonInherited, bool prioritizeMatchType, int filterMask)
			{
				Text = text;
				FilterByName = filterByName;
				HideInaccessible = hideInaccessible;
				PrioritizeNonInherited = prioritizeNonInherited;
				PrioritizeTypeMatch = prioritizeMatchType;
				FilterMask = filterMask;
			}
		}
	}

	/// <summary>
	/// ItemIndex is the index passed to the abstract per-item members such as GetDisplayText.
	/// </summary>
	public struct MatchEntry
	{
		public int ItemIndex;
		public MatchKind Kind;
	}

	internal readonly CppFileSession Host;
	protected int ImageOffset;
	protected readonly int Category;
	/// <summary>
	/// When set, text edits go straight to the buffer through ReplaceLines instead of going through
	/// the view or its command chain.
	/// </summary>
	bool m_LineReplaceEnabled;
	/// <summary>
	/// Created on first access of Options.
	/// </summary>
	IEntryCollection m_Options;

	public abstract int Count { get; }
	public abstract string GetDisplayText(int index);
	public abstract string GetDescription(int index);
	public abstract int GetImageIndex(int index);
	public abstract bool SupportsFiltering { get; }
	public abstract bool IsPreferredItem(int index);
	public abstract bool IsHidden(int index);
	public abstract int ItemFlagCount { get; }
	protected abstract int GetFilterBit(int index);
	public abstract string GetItemDetails(int index, bool extended, out string detail1, out string detail2, out EventHandler handler);
	protected abstract bool PrefixFilterEnabled { get; }

	[DllImport("user32.dll", EntryPoint = "ClientToScreen")]
	static extern bool ClientToScreen(IntPtr hWnd, ref Point point);

	/// <summary>
	/// ImageOffset and Category are passed unchanged to the completion provider in CreateSession.
	/// </summary>
	internal CompletionListBase(CppFileSession host, int category, int imageOffset)
	{
		Host = host;
		Category = category;
		ImageOffset = imageOffset;
	}

	protected void EnableLineReplace()
	{
		m_LineReplaceEnabled = true;
	}

	/// <summary>
	/// Returns the value of GetItemDetails in non-extended mode and throws away its out values.
	/// </summary>
	public string GetTitle(int index)
	{
		string s1, s2;
		EventHandler dummy;
		return GetItemDetails(index, false, out s1, out s2, out dummy);
	}

	/// <summary>
	/// Runs a name-filtered search over all filter bits. It maps the preselected match back to an
	/// item index, or to -1 when there is none.
	/// </summary>
	public bool TryMatch(string name, out int selectedIndex, out bool codeSnippet)
	{
		var result = Search(new SearchResult.SearchRequest(name, true, false, false, false, -1));
		if (result.Matches == null || result.MainIndex < 0 || result.MainIndex >= result.Matches.Count)
			selectedIndex = -1;
		else selectedIndex = result.Matches[result.MainIndex].ItemIndex;

		// IsSingleMatch counts items ranked StartsWithIgnoreCase or better, so other weaker
		// matches can also be present.
		codeSnippet = result.IsSingleMatch;
		return true;
	}

	protected virtual int GroupCount
	{
		get { return 0; }
	}

	protected virtual int GetGroupIndex(int index)
	{
		return 0;
	}

	public static IEnumerable<int> EnumerateRange(int start, int length)
	{
		for (int i = 0; i < length; i++)
			yield return start + i;
	}

	static List<int> Concat(params List<int>[] lists)
	{
		int size = 0;
		foreach (var l in lists)
			size += l.Count;

		var res = new List<int>(size);
		foreach (var l in lists)
			res.AddRange(l);
		return res;
	}

	/// <summary>
	/// Returns item indices in display order. Items for which IsPreferredItem is true go after the
	/// rest, and items are bucketed by GetGroupIndex. The original order is kept inside each
	/// bucket.
	/// </summary>
	IEnumerable<int> GetSortedIndices(bool prioritizeNonInherited, bool sortByType)
	{
		int count = Count;
		try
		{
			if (prioritizeNonInherited & sortByType)
			{
				// Uses two runs of GroupCount + 1 buckets, one run for non-preferred items and one
				// for preferred items. For example, with GroupCount 2 there are 6 lists, and a
				// preferred item in group 1 lands in list 1 + 3 = 4.
				int typeCount = GroupCount + 1;
				var lists = new List<int>[typeCount * 2];

				for (int i = 0; i < lists.Length; i++)
					lists[i] = new List<int>(count);

				for (int i = 0; i < count; i++)
				{
					// GetGroupIndex must lie in [0, GroupCount]. Any other value throws here and
					// falls through to the catch, which returns the unsorted order.
					int priority = GetGroupIndex(i);
					if (IsPreferredItem(i))
						priority += lists.Length / 2;
					lists[priority].Add(i);
				}
				return Concat(lists);
			}
			else if (prioritizeNonInherited)
			{
				var ss1 = new List<int>(count);
				var ss2 = new List<int>(count);

				for (int i = 0; i < count; i++)
					if (IsPreferredItem(i))
						ss2.Add(i);
					else
						ss1.Add(i);

				return Concat(ss1, ss2);
			}
			else if (sortByType)
			{
				var lists = new List<int>[GroupCount + 1];
				for (int i = 0; i < lists.Length; i++)
					lists[i] = new List<int>(count);

				for (int i = 0; i < count; i++)
				{
					int priority = GetGroupIndex(i);
					lists[priority].Add(i);
				}

				return Concat(lists);
			}
			else
				return EnumerateRange(0, count);
		}
		catch (Exception ex)
		{
			Host.CoreLog.ReportException(ex, "while trying to pre-sort suggestion list indicies");
			// Sorting failures are only logged, and the natural order 0..Count-1 is used instead.
			return EnumerateRange(0, count);
		}
	}

	/// <summary>
	/// Never throws. On an exception it returns a result with null Matches and MainIndex -1, so
	/// callers check Matches for null.
	/// </summary>
	public SearchResult Search(SearchResult.SearchRequest queryIn)
	{
		if (queryIn.Text == null)
			queryIn.Text = "";
		if (queryIn.FilterMask == 0)
			queryIn.FilterMask = -1;

		// This extra filter on the CalculatePenalty value applies only to subclasses with
		// PrefixFilterEnabled, and only when the request does not filter by name or the query is
		// empty.
		bool filterByName = PrefixFilterEnabled && (!queryIn.FilterByName || queryIn.Text == "");

		SearchResult result = default(SearchResult);
		result.Request = queryIn;
		result.MainIndex = -1;

		string query = queryIn.Text;

		int matchCount = 0;
		try
		{
			using (Host.CodeCompletionLog.TimeOperation("Searching completion set for \"{0}\"", new object[] { query }))
			{
				int count = Count;

				int queryPenalty = CalculatePenalty(query);

				var rankedIndices = new List<MatchEntry>(count);

				MatchKind bestRank = MatchKind.NoMatch;

				// A zero firstChar marks an empty query. In that case every non-hidden item is
				// ranked Unfiltered.
				char firstChar = string.IsNullOrEmpty(query) ? (char)0 : char.ToLower(query[0]);

				foreach (var i in GetSortedIndices(queryIn.PrioritizeNonInherited, queryIn.PrioritizeTypeMatch))
				{
					if (queryIn.HideInaccessible && IsHidden(i))
						continue;

					MatchKind eIndexMatchRank;
					if (firstChar == 0)
					{
						eIndexMatchRank = MatchKind.Unfiltered;
						// With an empty query, items are compared by GetItemSortKey instead of by
						// a penalty computed from their display text.
						if (filterByName && GetItemSortKey(i) > queryPenalty)
							continue;
					}
					else
					{
						string sIndex = GetDisplayText(i);

						if (filterByName && CalculatePenalty(sIndex) > queryPenalty)
							continue;
						if (string.IsNullOrEmpty(sIndex))
							continue;

						// Single-character queries look for the character anywhere in the text,
						// exact case first. For example, "v" against "GetValue" finds no 'v', then
						// finds 'V' at 3, which gives ContainsIgnoreCase.
						if (query.Length == 1)
						{
							// If the first character matches, that's perfect
							int charpos = sIndex.IndexOf(query[0]);
							if (charpos != -1)
								eIndexMatchRank = charpos == 0 ? MatchKind.StartsWith : MatchKind.Contains;
							else
							{
								// Test wrong case of the first character
								if (char.IsLetter(query[0]))
								{
									char testChar = char.IsLower(query[0]) ? char.ToUpper(query[0]) : char.ToLower(query[0]);
									charpos = sIndex.IndexOf(testChar);
									if (charpos != -1) eIndexMatchRank = charpos == 0 ? MatchKind.StartsWithIgnoreCase : MatchKind.ContainsIgnoreCase;
									else eIndexMatchRank = MatchKind.NoMatch;
								}
								else
									eIndexMatchRank = MatchKind.NoMatch;
							}
						}
						else
						{
							// First of all, test if there is any sort of match anywhere
							//First try case-insensitive comparison - if it fails, we can skip case-sensitive one.
							int match_index = sIndex.IndexOf(query, StringComparison.InvariantCultureIgnoreCase);
							// A case-insensitive hit is refined by an exact-case search. For
							// example, "get" in "GetValue" matches only ignoring case at 0 and
							// gives StartsWithIgnoreCase.
							if (match_index != -1)
							{
								int match_index1 = sIndex.IndexOf(query, StringComparison.InvariantCulture);
								if (match_index1 != -1)
									eIndexMatchRank = match_index1 == 0 ? MatchKind.StartsWith : MatchKind.Contains;
								else
									eIndexMatchRank = match_index == 0 ? MatchKind.StartsWithIgnoreCase : MatchKind.ContainsIgnoreCase;
							}
							else // full match wasn't found. Try pattern match
							{
								// The subsequence test requires the same first letter and then
								// each later query character in order, ignoring case. For example,
								// "gv" in "GetValue" finds 'v' at 3 and so can match.
								if (char.ToLower(sIndex[0]) == firstChar) // first letter matches
								{ //See if there is at least one occurence of each other character
									bool isMatchPossible = true;
									int prev_index = 0;
									for (int x = 1; x < query.Length; x++)
									{
										prev_index = sIndex.IndexOf(new string(query[x], 1), prev_index + 1, StringComparison.InvariantCultureIgnoreCase);
										if (prev_index == -1)
										{
											isMatchPossible = false;
											break;
										}
									}

									if (isMatchPossible)
									{
										bool fullMatch = false;
										// The subsequence counts as exact-case only if the first
										// characters and each later character match in case. For
										// example, "GV" gives Contains, while "gv" gives
										// ContainsIgnoreCase.
										if (query[0] == sIndex[0])
										{
											fullMatch = true;
											prev_index = 0;
											for (int x = 1; x < query.Length; x++)
											{
												prev_index = sIndex.IndexOf(query[x], prev_index + 1);
												if (prev_index == -1)
												{
													fullMatch = false;
													break;
												}
											}
										}
										eIndexMatchRank = fullMatch ? MatchKind.Contains : MatchKind.ContainsIgnoreCase;
									}
									else
										eIndexMatchRank = MatchKind.NoMatch;

								}
								else
									eIndexMatchRank = MatchKind.NoMatch;
							}
						}
						// Non-matching items are dropped only when the request filters by name.
						// Otherwise they stay in the list with NoMatch rank.
						if (queryIn.FilterByName && eIndexMatchRank == MatchKind.NoMatch)
							continue;

						// An exact-case match of the whole text, such as "Get" against "Get", is
						// promoted to the top rank.
						if (eIndexMatchRank == MatchKind.StartsWith && sIndex.Length == query.Length)
							eIndexMatchRank = MatchKind.Unfiltered;
					}

					// Counts items ranked StartsWithIgnoreCase or better, including Unfiltered.
					// With an empty query every kept item counts here.
					if (eIndexMatchRank <= MatchKind.StartsWithIgnoreCase)
						matchCount++;

					// The flag is recorded in FlagBits before the mask check, so GetRange can see
					// bits that the current mask hides.
					int flag = 1 << GetFilterBit(i);

					result.FlagBits |= flag;

					if ((queryIn.FilterMask & flag) != 0)
					{
						// The strict < keeps the first item of the best rank in sorted order as
						// MainIndex. Later items with the same rank do not replace it.
						if (eIndexMatchRank < bestRank)
						{
							bestRank = eIndexMatchRank;
							result.MainIndex = rankedIndices.Count;
						}

						rankedIndices.Add(
							new MatchEntry
							{
								ItemIndex = i,
								Kind = eIndexMatchRank
							}
						);
					}
				}
				result.IsSingleMatch = matchCount == 1;

				Host.CodeCompletionLog.InfoFormat("Found {0} items matching {1} out of {2}, main index = {3}", new object[] { rankedIndices.Count, query, count, result.MainIndex });

				// Set only for a non-empty query whose best match is a prefix match or an exact
				// match.
				result.HasFilter = query != "" && bestRank <= MatchKind.StartsWithIgnoreCase;

				result.Matches = rankedIndices;
				return result;
			}
		}
		catch (Exception ex)
		{
			Host.CodeCompletionLog.ReportException(ex, "while trying to search within a completion list");
			return new SearchResult { Request = queryIn, MainIndex = -1 };
		}
	}

	/// <summary>
	/// Subclasses can override this to change how items are ordered against an empty query under
	/// PrefixFilterEnabled.
	/// </summary>
	protected virtual int GetItemSortKey(int index)
	{
		return CalculatePenalty(GetDisplayText(index));
	}

	static int CalculatePenalty(string s)
	{
		return TextMetrics.b(s);
	}

	int m_DefaultVisibilityMask;

	/// <summary>
	/// The default is 0, which Search treats as "show all filter bits".
	/// </summary>
	public virtual int FilterMask
	{
		get { return m_DefaultVisibilityMask; }
		set { m_DefaultVisibilityMask = value; }
	}

	/// <summary>
	/// Returns null when a single match was committed directly, so no popup is shown. Otherwise it
	/// returns the provider's session built from the initial search.
	/// </summary>
	public CompletionSession CreateSession(IVsTextView textView, IVsCompletionSet completionSet, Point loc, int charHeight, ImageList images, bool canCommitFastReplace)
	{
		// Converts the popup location from text view client coordinates to screen coordinates.
		ClientToScreen(textView.GetWindowHandle(), ref loc);
		// If an exception is thrown before the search, the popup still opens with this empty
		// result.
		var initialResult = new SearchResult();

		var cfg = Services.Settings.CodeCompletion.Preferences;
		try
		{
			int line, pos;
			ErrorHandler.ThrowOnFailure(textView.GetCaretPos(out line, out pos));
			TextSpan span = GetWordSpanAtCaret(textView, line, pos);
			string textToReplace;
			// An empty span (caret not in a word) is read as an empty filter without calling
			// GetTextStream.
			if (span.iStartLine == span.iEndLine && span.iStartIndex == span.iEndIndex)
				textToReplace = "";
			else
				ErrorHandler.ThrowOnFailure(textView.GetTextStream(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, out textToReplace));

			Host.CodeCompletionLog.Info2(string.Format("Initial filter for ({0},{1})-({2},{3}): '{4}' ({5} characters)", span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, textToReplace, textToReplace?.Length));

			initialResult = Search(new SearchResult.SearchRequest(textToReplace, cfg.FilterByName, cfg.HideInaccessibleEntries, cfg.PrioritizeNonInherited, cfg.PrioritizeNonInherited, FilterMask));

			string textToCommit;
			// Fast replace needs exactly one strong match, permission from the caller, a valid
			// MainIndex, and S_OK from OnCommit. If any of these fails, the code falls through to
			// the popup.
			if (initialResult.Matches != null && initialResult.IsSingleMatch && canCommitFastReplace && initialResult.MainIndex >= 0 && initialResult.MainIndex < initialResult.Matches.Count
				&& completionSet.OnCommit(textToReplace, initialResult.Matches[initialResult.MainIndex].ItemIndex, 1, 0, out textToCommit) == VSConstants.S_OK)
			{
				if (!string.IsNullOrEmpty(textToCommit))
					textView.ReplaceTextOnLine(line, span.iStartIndex, span.iEndIndex - span.iStartIndex, textToCommit, textToCommit.Length);
				var completionSetEx = completionSet as IVsCompletionSetEx;
				if (completionSetEx != null)
					completionSetEx.OnCommitComplete();
				var runner = completionSet as IActionRunner;
				if (runner != null)
					runner.Run();
				// Both the commit-complete notification and the action runner are optional
				// interfaces on the completion set. They are used only if the completion set
				// implements them.
				return null;
			}
		}
		catch (Exception ex)
		{
			Host.CodeCompletionLog.ReportException(ex, "while trying to perform fast completion");
		}
		Host.CodeCompletionLog.Info2("Showing custom completion form");

		return Services.GetCompletionProvider().c(textView, completionSet, loc, charHeight, this, images, initialResult, Category, ImageOffset);
	}

	public IEntryCollection Options
	{
		get
		{
			if (m_Options == null)
				m_Options = new CompletionOptions(this);
			return m_Options;
		}
	}

	/// <summary>
	/// A value of -1 for line or column means "use the caret". It returns the word extent the view
	/// reports, or a span scanned by hand on the caret's line.
	/// </summary>
	public static TextSpan GetWordSpanAtCaret(IVsTextView textView, int line = -1, int column = -1)
	{
		if (line == -1 || column == -1)
			ErrorHandler.ThrowOnFailure(textView.GetCaretPos(out line, out column));

		var spans = new TextSpan[1];
		// The view's extent is used only if it ends at or after the column on the same line.
		// Otherwise it belongs to an earlier word.
		if (ErrorHandler.Succeeded(textView.GetWordExtent(line, column, (uint)WORDEXTFLAGS.WORDEXT_PREVIOUS, spans)) && spans[0].iEndIndex >= column && spans[0].iEndLine == line)
			return spans[0];

		// At column 0 there is nothing before the caret, so an empty span at the start of the line
		// is returned.
		if (column == 0)
			return new TextSpan { iStartLine = line, iEndLine = line };

		IVsTextLines lines;
		ErrorHandler.ThrowOnFailure(textView.GetBuffer(out lines));
		int lineLength;
		ErrorHandler.ThrowOnFailure(lines.GetLengthOfLine(line, out lineLength));
		string lineText;
		ErrorHandler.ThrowOnFailure(textView.GetTextStream(line, 0, line, lineLength, out lineText));
		if (lineText == null)
			throw new Exception("GetTextStream() returned an empty result");
		// Clamps a caret past the end of the text so the scan does not index out of range.
		if (lineText.Length < column)
			column = lineText.Length;

		var span = new TextSpan { iStartLine = line, iEndLine = line, iStartIndex = column, iEndIndex = column };
		// Grows the span left and right from the column for as long as CharClassifier.e accepts
		// the neighbouring character.
		while (span.iStartIndex > 0 && CharClassifier.e(lineText[span.iStartIndex - 1]))
			span.iStartIndex--;
		while (span.iEndIndex < lineText.Length && CharClassifier.e(lineText[span.iEndIndex]))
			span.iEndIndex++;
		return span;
	}

	/// <summary>
	/// Replaces the word at the caret and moves the caret to the end of the inserted text. For
	/// example, replacing span (5,4)-(5,7) with "value" puts the caret at (5,9).
	/// </summary>
	public SourceCoordinates ReplaceTextAtCaret(IVsTextView textView, string text, bool truncateAtCaret = false, bool appendSpace = false)
	{
		TextSpan span = GetWordSpanAtCaret(textView, -1, -1);
		int line, column;
		// Truncation applies only when the caret is inside a single-line span. The text after the
		// caret is kept, and the optional trailing space is added only in that case.
		if (truncateAtCaret && ErrorHandler.Succeeded(textView.GetCaretPos(out line, out column)) && line == span.iStartLine && line == span.iEndLine && column < span.iEndIndex)
		{
			span.iEndIndex = column;
			if (appendSpace)
				text += " ";
		}

		// If GetBuffer fails in line-replace mode, nothing is replaced, but the caret is still
		// moved.
		if (m_LineReplaceEnabled)
		{
			IVsTextLines lines;
			if (ErrorHandler.Succeeded(textView.GetBuffer(out lines)))
			{
				IntPtr bstr = Marshal.StringToBSTR(text);
				var changedSpan = new TextSpan[1];
				int hr = lines.ReplaceLines(span.iStartLine, span.iStartIndex, span.iEndLine, span.iEndIndex, bstr, text.Length, changedSpan);
				// The BSTR is freed before the HRESULT is checked, so a failing ReplaceLines does
				// not leak it.
				Marshal.FreeBSTR(bstr);
				ErrorHandler.ThrowOnFailure(hr);
			}
		}
		else
			ErrorHandler.ThrowOnFailure(textView.ReplaceTextOnLine(span.iStartLine, span.iStartIndex, span.iEndIndex - span.iStartIndex, text, text.Length));

		// The column is computed from the span start and the text length, which assumes the
		// inserted text contains no line breaks.
		var coordinates = new SourceCoordinates(span.iStartLine, span.iStartIndex + text.Length);
		textView.SetCaretPos(coordinates.Line, coordinates.CharOffset);
		return coordinates;
	}

	public virtual bool TryCommit(IVsTextView textView, string text, int index, int reason, char ch, out string result)
	{
		result = null;
		return false;
	}

	/// <summary>
	/// In line-replace mode a printable character is inserted directly at the caret. Backspace and
	/// tab always go through the view's command chain so the editor applies its own handling.
	/// </summary>
	protected void TypeCharacter(IVsTextView textView, char ch)
	{
		if (m_LineReplaceEnabled && ch != '\b' && ch != '\t')
		{
			IVsTextLines lines;
			int line, column;
			if (ErrorHandler.Succeeded(textView.GetBuffer(out lines)) && ErrorHandler.Succeeded(textView.GetCaretPos(out line, out column)))
			{
				IntPtr bstr = Marshal.StringToBSTR(new string(ch, 1));
				var changedSpan = new TextSpan[1];
				int hr = lines.ReplaceLines(line, column, line, column, bstr, 1, changedSpan);
				Marshal.FreeBSTR(bstr);
				ErrorHandler.ThrowOnFailure(hr);
			}
		}
		else
		{
			Guid cmdGroup = VsMenus.guidStandardCommandSet2K;
			// The temporary filter is added to the view's chain and sends commands to its
			// successor, so the keystroke is processed by the rest of the chain. Disposal removes
			// the filter again.
			using (var filter = new CommandFilter(textView))
			{
				switch (ch)
				{
					case '\b':
						filter.Exec(ref cmdGroup, (uint)VSConstants.VSStd2KCmdID.BACKSPACE, 0, IntPtr.Zero, IntPtr.Zero);
						return;
					case '\t':
						filter.Exec(ref cmdGroup, (uint)VSConstants.VSStd2KCmdID.TAB, 0, IntPtr.Zero, IntPtr.Zero);
						return;
					default:
						using (var variant = new NativeVariantHolder())
						{
							Marshal.GetNativeVariantForObject(ch, variant.a);
							filter.Exec(ref cmdGroup, (uint)VSConstants.VSStd2KCmdID.TYPECHAR, 0, variant.a, IntPtr.Zero);
						}
						return;
				}
			}
		}
	}

	public virtual Image GetItemImage(int index)
	{
		return null;
	}

	internal ContextLogger.ILogContext Log
	{
		get { return Host.CodeCompletionLog; }
	}

	public ClangIntelliSenseService Services
	{
		get { return Host.LanguageService; }
	}

	public virtual int GetDescriptionLength(int index)
	{
		return GetDescription(index).Length;
	}

	public virtual bool? ShouldCommit(string text, int index, char ch)
	{
		return null;
	}

	public void Dispose()
	{
	}

	public virtual Descriptor GetDescriptor()
	{
		return default(Descriptor);
	}

	/// <summary>
	/// Holds the preference toggles and the per-bit filter toggles shown with the list. Toggles are
	/// also looked up by name, and a later option with a duplicate name replaces an earlier one.
	/// </summary>
	class CompletionOptions : IEntryCollection
	{
		readonly CompletionListBase m_owner;

		/// <summary>
		/// Each entry reads and writes a stored setting through delegates and saves the settings on
		/// change.
		/// </summary>
		readonly IListItem[] m_Options;

		/// <summary>
		/// One entry per filter bit from 0 to ItemFlagCount - 1, each toggling that bit in the
		/// owner's FilterMask.
		/// </summary>
		FilterFlagOption[] m_FilterOptions;

		/// <summary>
		/// FlagBits from the last GetRange search. It starts at -1, so every filter option is
		/// listed before the first lookup.
		/// </summary>
		int m_LookupMask = -1;

		Dictionary<string, IListItem> m_IdToOption = new Dictionary<string, IListItem>();

		public CompletionOptions(CompletionListBase owner)
		{
			m_owner = owner;
			m_Options = new IListItem[]
			{
				new SettingOption(m_owner, "suggestion popup when typing", 'q', m_owner.Services.GetImageIndex(ClangIntelliSenseService.ImageKind.Event),
					s => s.CodeCompletion.SuggestNamesWhileTyping,
					(s, v) => s.CodeCompletion.SuggestNamesWhileTyping = v),
				new SettingOption(m_owner, "non-inherited members first", 'i', m_owner.Services.GetImageIndex(ClangIntelliSenseService.ImageKind.UpArrow),
					s => s.CodeCompletion.Preferences.PrioritizeNonInherited,
					(s, v) => s.CodeCompletion.Preferences.PrioritizeNonInherited = v),
				new SettingOption(m_owner, "compatible items", 'z', m_owner.Services.GetImageIndex(ClangIntelliSenseService.ImageKind.LedGreen),
					s => s.CodeCompletion.Preferences.PrioritizeTypeMatch,
					(s, v) => s.CodeCompletion.Preferences.PrioritizeTypeMatch = v),
				new SettingOption(m_owner, "items matching typed text", 'h', m_owner.Services.GetImageIndex(ClangIntelliSenseService.ImageKind.Filter),
					s => s.CodeCompletion.Preferences.FilterByName,
					(s, v) => s.CodeCompletion.Preferences.FilterByName = v),
				new SettingOption(m_owner, "accessible items", 'a', m_owner.Services.GetImageIndex(ClangIntelliSenseService.ImageKind.Lock),
					s => s.CodeCompletion.Preferences.HideInaccessibleEntries,
					(s, v) => s.CodeCompletion.Preferences.HideInaccessibleEntries = v),
			};

			m_FilterOptions = Enumerable.Range(0, owner.ItemFlagCount).Select(i => new FilterFlagOption(this, i)).ToArray();

			foreach (var option in m_Options.Concat(m_FilterOptions))
				m_IdToOption[option.Name] = option;
		}

		/// <summary>
		/// Settings are always listed. Filter options are listed only for bits that occurred in the
		/// last lookup.
		/// </summary>
		public IEnumerable<IListItem> Items => m_Options.Concat(m_FilterOptions.Where(o => o.IsMatching).Cast<IListItem>());

		/// <summary>
		/// Searches with the stored preferences. If the current mask hides every match even though
		/// some flags occurred, it searches again with mask 0 (treated as all bits), so the list is
		/// not left empty by the filter choice.
		/// </summary>
		public IndexRange GetRange(string text)
		{
			var cfg = m_owner.Services.Settings.CodeCompletion.Preferences;
			var query = new SearchResult.SearchRequest(text, cfg.FilterByName, cfg.HideInaccessibleEntries, cfg.PrioritizeNonInherited, cfg.PrioritizeNonInherited, m_owner.FilterMask);
			var ser = m_owner.Search(query);
			if (ser.Matches != null && ser.Matches.Count == 0 && m_owner.FilterMask != 0 && ser.FlagBits != 0)
			{
				query.FilterMask = 0;
				ser = m_owner.Search(query);
			}
			if (ser.Matches == null)
				ser.Matches = new List<MatchEntry>();
			// Must happen on each lookup, because Items reads m_LookupMask to decide which filter
			// options to list.
			m_LookupMask = ser.FlagBits;
			return new IndexRange
			{
				indices = ser.Matches.ArraySelect(x => x.ItemIndex),
				start = ser.MainIndex,
				length = ser.MainIndex < 0 ? -1 : ser.Matches.TryGet(ser.MainIndex).ItemIndex,
				isComplete = ser.HasFilter
			};
		}

		/// <summary>
		/// Unknown or null ids are ignored.
		/// </summary>
		public void SetEnabled(string optionId, bool value)
		{
			IListItem descriptor;
			if (m_IdToOption.TryGetValue(optionId ?? "", out descriptor))
				descriptor.IsSelected = value;
		}

		class SettingOption : IListItem
		{
			CompletionListBase m_owner;
			Func<CppLanguageService.CppLanguageServiceSettings, bool> m_GetValue;
			Action<CppLanguageService.CppLanguageServiceSettings, bool> m_SetValue;
			readonly int m_Index;
			readonly string m_Name;
			object m_Payload;
			readonly char m_Symbol;

			public SettingOption(CompletionListBase owner, string text, char acceleratorChar, int index, Func<CppLanguageService.CppLanguageServiceSettings, bool> getValue, Action<CppLanguageService.CppLanguageServiceSettings, bool> setValue)
			{
				m_owner = owner;
				m_Index = index;
				m_Name = text;
				m_Symbol = acceleratorChar;
				m_GetValue = getValue;
				m_SetValue = setValue;
			}

			public int Index => m_Index;

			public string Name => m_Name;

			public bool IsSelected
			{
				get => m_GetValue(m_owner.Services.Settings);
				set
				{
					// Writes and saves only when the value actually changes, which avoids a Save
					// call on every redundant toggle.
					if (value == m_GetValue(m_owner.Services.Settings))
						return;

					m_SetValue(m_owner.Services.Settings, value);
					m_owner.Services.Settings.Save();
				}
			}

			public object Payload
			{
				get => m_Payload;
				set => m_Payload = value;
			}

			public char Symbol => m_Symbol;
		}

		class FilterFlagOption : IListItem
		{
			CompletionOptions m_Owner;
			/// <summary>
			/// Holds a bit position, not a mask. IsSelected tests and flips 1 &lt;&lt; m_BitMask in
			/// the owner's FilterMask.
			/// </summary>
			int m_BitMask;
			readonly int m_Priority;
			readonly string m_Name;
			readonly char m_Char;
			object m_Payload;

			public FilterFlagOption(CompletionOptions owner, int bitMask)
			{
				m_Owner = owner;
				m_BitMask = bitMask;
				int priority;
				string name;
				char ch;
				CharacterMetrics.z(m_BitMask, out priority, out name, out ch);
				m_Priority = priority;
				m_Name = name;
				m_Char = ch;
			}

			public int Index => m_Priority;
			public string Name => m_Name;
			public char Symbol => m_Char;

			public bool IsSelected
			{
				get => (m_Owner.m_owner.FilterMask & 1 << m_BitMask) != 0;
				set
				{
					if (value == IsSelected)
						return;

					if (value)
						m_Owner.m_owner.FilterMask |= 1 << m_BitMask;
					else
						m_Owner.m_owner.FilterMask &= ~(1 << m_BitMask);
				}
			}

			public object Payload
			{
				get => m_Payload;
				set => m_Payload = value;
			}

			/// <summary>
			/// True when the last GetRange search saw at least one item carrying this bit.
			/// </summary>
			public bool IsMatching => (m_Owner.m_LookupMask & 1 << m_BitMask) != 0;
		}
	}

	/// <summary>
	/// Inserts itself into a text view's command chain only to pass commands to the next target, so
	/// commands sent through it reach the rest of the chain.
	/// </summary>
	class CommandFilter : IOleCommandTarget, IDisposable
	{
		IOleCommandTarget m_Next;
		IVsTextView m_TextView;

		public CommandFilter(IVsTextView textView)
		{
			m_TextView = textView;
			ErrorHandler.ThrowOnFailure(textView.AddCommandFilter(this, out m_Next));
		}

		public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
		{
			// The Guid is copied because the caller's reference must not be passed on and changed
			// by the next target.
			Guid cmdGroup = pguidCmdGroup;
			return m_Next.Exec(ref cmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);
		}

		public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
		{
			Guid cmdGroup = pguidCmdGroup;
			return m_Next.QueryStatus(ref cmdGroup, cCmds, prgCmds, pCmdText);
		}

		/// <summary>
		/// Removes the filter from the view once. After that m_Next is null, so a second Dispose
		/// does nothing.
		/// </summary>
		public void Dispose()
		{
			if (m_Next != null)
			{
				ErrorHandler.ThrowOnFailure(m_TextView.RemoveCommandFilter(this));
				m_Next = null;
			}
		}
	}
}
