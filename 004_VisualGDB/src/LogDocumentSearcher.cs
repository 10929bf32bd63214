using System;
using System.Collections.Generic;

/// <summary>
/// The search bar of a log document: each search moves to the next line holding the text (the
/// previous one when searching up), and the viewer highlights the matches in the lines it shows.
/// </summary>
public class LogDocumentSearcher
{
	readonly LogSourceBase _Source;
	SearchQuery _Query;

	public LogDocumentSearcher(LogSourceBase source)
	{
		_Source = source;
		ResultColors = new ResultHighlighter(this);
	}

	/// <summary>
	/// The lines holding the searched text, for the marks of the viewer's scroll bar.
	/// </summary>
	public IHighlighter<ThemeColorKey> ResultColors { get; }

	/// <summary>
	/// The line the last search found, or -1.
	/// </summary>
	public int FoundLine { get; private set; } = -1;

	public event EventHandler SearchPerformed;

	/// <summary>
	/// Null or empty text ends the search. The same text again moves past the found line; a new
	/// text is looked for from the found line on, so a longer text typed into the bar stays on the
	/// same line while that line still holds it.
	/// </summary>
	public void Search(string text, bool up, bool caseInsensitive)
	{
		if (string.IsNullOrEmpty(text))
		{
			_Query = null;
			FoundLine = -1;
		}
		else
		{
			var query = new SearchQuery(text, caseInsensitive, up);
			int start;
			if (FoundLine < 0)
				start = up ? (_Source.TotalLines ?? _Source.Lines.Count) - 1 : 0;
			else if (_Query != null && _Query.Text == text && _Query.CaseInsensitive == caseInsensitive)
				start = up ? FoundLine - 1 : FoundLine + 1;
			else
				start = FoundLine;
			_Query = query;
			FoundLine = _Source.FindLine(query, start);
		}
		_Generation++;
		SearchPerformed?.Invoke(this, EventArgs.Empty);
	}

	int _Generation;

	/// <summary>
	/// Every place in the line that holds the searched text; false when there is none.
	/// </summary>
	public bool GetSearchMatchesForLine(int line, out Match[] matches)
	{
		matches = null;
		var query = _Query;
		var lines = _Source.Lines;
		if (query == null || line < 0 || line >= lines.Count)
			return false;

		var found = new List<Match>();
		string text = lines[line];
		for (int offset = query.Match(text); offset >= 0; offset = query.Match(text, offset + query.Text.Length))
			found.Add(new Match(offset, query.Text.Length));
		if (found.Count == 0)
			return false;
		matches = found.ToArray();
		return true;
	}

	public struct Match
	{
		public readonly int StartOffset;
		public readonly int Length;

		public Match(int startOffset, int length)
		{
			StartOffset = startOffset;
			Length = length;
		}
	}

	/// <summary>
	/// One mark a line that holds the text; a new search makes a new generation.
	/// </summary>
	class ResultHighlighter : IHighlighter<ThemeColorKey>
	{
		readonly LogDocumentSearcher _Searcher;

		public ResultHighlighter(LogDocumentSearcher searcher)
		{
			_Searcher = searcher;
		}

		public int Generation => _Searcher._Generation;

		public IEnumerable<EnumSpan<ThemeColorKey>> GetHighlightBlocks()
		{
			var query = _Searcher._Query;
			if (query == null)
				yield break;
			var lines = _Searcher._Source.Lines;
			for (int i = 0; i < lines.Count; i++)
				if (query.Match(lines[i]) >= 0)
					yield return new EnumSpan<ThemeColorKey>(ThemeColorKey.SearchResult, i, 1);
		}
	}
}
