/*
 * Finds each occurrence of a text in a document's lines, numbering lines from zero; GetMatches
 * runs FindMatches with the lines, text and case rule given at construction.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Documents;

/// <summary>
/// A search for a text in the lines of one document; each occurrence is one match.
/// </summary>
public class DocumentSearch : IDisplayable
{
	readonly IEnumerable<string> _Lines;
	readonly string _Text;
	readonly StringComparison _Comparison;

	public DocumentPath Path { get; }
	public string Label => $"\"{_Text}\" in {Path.FileName}";

	public DocumentSearch(DocumentPath path, IEnumerable<string> lines, string text, bool matchCase)
	{
		Path = path;
		_Lines = lines;
		_Text = text;
		_Comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
	}

	public SourceLine2[] GetMatches() => FindMatches(_Lines, _Text, _Comparison);

	internal static SourceLine2[] FindMatches(IEnumerable<string> lines, string text, StringComparison comparison)
	{
		var matches = new List<SourceLine2>();
		// An empty text would be found at every column without the search moving on, so null or
		// empty text yields no matches.
		if (string.IsNullOrEmpty(text))
			return matches.ToArray();
		int lineNumber = 0;
		foreach (var line in lines)
		{
			// Trailing whitespace is cut before searching, so matches in it are not reported and
			// each match's Text holds the trimmed line.
			string trimmed = line.TrimEnd();
			// Each search resumes after the previous match, so overlapping occurrences are
			// skipped: "aa" in "aaa" matches at column 0 only.
			for (int column = trimmed.IndexOf(text, comparison); column >= 0; column = trimmed.IndexOf(text, column + text.Length, comparison))
				matches.Add(new SourceLine2 { Line = lineNumber, Column = column, Text = trimmed, Length = text.Length });
			lineNumber++;
		}
		return matches.ToArray();
	}
}
