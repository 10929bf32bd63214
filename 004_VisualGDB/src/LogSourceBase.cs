using System;
using System.Collections.Generic;

/// <summary>
/// A log document: a subclass keeps its own records and appends their text with AppendLines. The
/// text is held only once a viewer reads it (TotalLines is null until then); the first read calls
/// Flush so that the records added before are shown. A viewer that shows the document (Host)
/// reads the text as it is attached.
/// </summary>
public abstract class LogSourceBase : BuildLogDocument, IDisposable
{
	readonly ISettingWriter<LogSettings> _SettingWriter;
	List<string> _Lines;

	protected LogSourceBase(DocumentHost parent, ISettingWriter<LogSettings> settingWriter) : base(parent)
	{
		_SettingWriter = settingWriter;
		Controller = new LogDocumentSearcher(this);
	}

	/// <summary>
	/// The document's search bar.
	/// </summary>
	public LogDocumentSearcher Controller { get; }

	public override LogDocumentSearcher SearchContext => Controller;

	public override bool IsLoaded => TotalLines != null;

	public override LogEntry TryGetLineInfo(int line)
	{
		if (line < 0 || line >= (TotalLines ?? 0))
			return default(LogEntry);
		return GetLogLine(line);
	}

	/// <summary>
	/// The text of the view follows the lines only while a viewer shows them; an attached viewer
	/// gets the lines added so far.
	/// </summary>
	protected override void OnHostChanged(IBuildLogHost host)
	{
		if (host != null)
			SetLines(Lines);
	}

	/// <summary>
	/// Lets the viewer go; the records stay.
	/// </summary>
	public virtual void Dispose()
	{
		Host = null;
	}

	/// <summary>
	/// The number of text lines shown, or null while no viewer has read the text.
	/// </summary>
	public int? TotalLines
	{
		get
		{
			lock (this)
				return _Lines?.Count;
		}
	}

	/// <summary>
	/// The text lines; the first read attaches the viewer and shows the lines added so far.
	/// </summary>
	public IReadOnlyList<string> Lines
	{
		get
		{
			lock (this)
			{
				if (_Lines == null)
				{
					_Lines = new List<string>();
					Flush();
				}
				return _Lines.AsReadOnly();
			}
		}
	}

	public abstract LogEntry GetLogLine(int i);

	/// <summary>
	/// The first line at or after <paramref name="first"/> that the source's own index finds for
	/// the query, or -1 when it finds none.
	/// </summary>
	public abstract int GetLineIndex(SearchQuery query, int first);

	public abstract int GetOffset(LogReference r);

	public abstract IEnumerable<EnumSpan<SpanKind>> GetSpans();

	/// <summary>
	/// Appends the records not yet shown through AppendLines.
	/// </summary>
	protected abstract void Flush();

	/// <summary>
	/// Puts the lines at <paramref name="firstLine"/>; shown lines from there on are replaced.
	/// </summary>
	protected void AppendLines(int firstLine, IEnumerable<string> lines)
	{
		string[] shown;
		lock (this)
		{
			if (_Lines == null)
				return;
			if (firstLine < _Lines.Count)
				_Lines.RemoveRange(firstLine, _Lines.Count - firstLine);
			_Lines.AddRange(lines);
			shown = _Lines.ToArray();
		}
		if (Host != null)
			SetLines(shown);
	}

	/// <summary>
	/// The next line from <paramref name="first"/> on (backwards for a backward query) that holds
	/// the text, wrapping around once; -1 when no line does. The source's own index is asked
	/// first.
	/// </summary>
	public int FindLine(SearchQuery query, int first)
	{
		_SettingWriter?.Write(LogSettings.LastSearch, query.Text ?? "");
		int found = GetLineIndex(query, first);
		if (found >= 0)
			return found;

		var lines = Lines;
		int count = lines.Count;
		for (int i = 0; i < count; i++)
		{
			int line = query.Backward ? first - i : first + i;
			line = ((line % count) + count) % count;
			if (query.Match(lines[line]) >= 0)
				return line;
		}
		return -1;
	}
}
