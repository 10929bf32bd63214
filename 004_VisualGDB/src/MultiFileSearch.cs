using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ZalmeZa.Documents;

/// <summary>
/// A search for a text in many files, run in the background: the files with matches are added to
/// FileMatches as they are found, Completed is raised once at the end (also when it is aborted),
/// and a file that cannot be read is skipped.
/// </summary>
public class MultiFileSearch : IDisplayable
{
	readonly DocumentPath[] _Files;
	readonly string _Text;
	readonly StringComparison _Comparison;
	readonly List<SearchFileRecord> _Matches = new List<SearchFileRecord>();
	volatile bool _AbortRequested, _Running = true;
	int _FilesSearched;

	public event EventHandler Completed;

	public string Label => $"\"{_Text}\" in {_Files.Length} files";

	/// <summary>
	/// True while the search runs.
	/// </summary>
	public bool CanAbort => _Running;

	public SearchFileRecord[] FileMatches
	{
		get
		{
			lock (_Matches)
				return _Matches.ToArray();
		}
	}

	/// <summary>
	/// Null once the search has ended.
	/// </summary>
	public StatusReport Status => _Running ? new StatusReport("Searching...", _FilesSearched, _Files.Length) : null;

	public MultiFileSearch(IEnumerable<DocumentPath> files, string text, bool matchCase)
	{
		_Files = files.ToArray();
		_Text = text;
		_Comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
		new Thread(Run) { IsBackground = true, Name = "Multi-file search" }.Start();
	}

	void Run()
	{
		try
		{
			foreach (var file in _Files)
			{
				if (_AbortRequested)
					break;
				try
				{
					var quotes = DocumentSearch.FindMatches(File.ReadLines(file.FullPath), _Text, _Comparison);
					if (quotes.Length > 0)
						lock (_Matches)
							_Matches.Add(new SearchFileRecord(file, quotes));
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
				_FilesSearched++;
			}
		}
		finally
		{
			_Running = false;
			Completed?.Invoke(this, EventArgs.Empty);
		}
	}

	public void AbortSearch() => _AbortRequested = true;
}
