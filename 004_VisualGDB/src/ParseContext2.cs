using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One text file opened for editing: its lines, a version that moves with every edit, and the
/// editors (line ranges) handed out over it, which follow the edits made above them. Each edit is
/// written back to the file at once, keeping its line endings and the text around the edit.
/// </summary>
public class ParseContext2
{
	readonly string _Path;
	readonly string _NewLine;
	readonly bool _EndsWithNewLine;
	List<string> _Lines;
	readonly List<CommandOptions> _Editors = new List<CommandOptions>();
	DateTime _WrittenAt;

	public ParseContext2(string path, bool create)
	{
		_Path = path;
		string text;
		if (File.Exists(path))
			text = File.ReadAllText(path);
		else if (create)
			text = "";
		else
			throw new FileNotFoundException(path + " does not exist", path);

		_NewLine = text.Contains("\r\n") ? "\r\n" : "\n";
		_EndsWithNewLine = text.Length == 0 || text.EndsWith("\n");
		_Lines = text.Split('\n').Select(x => x.TrimEnd('\r')).ToList();
		// The text after the last line break is no line of its own.
		if (_EndsWithNewLine)
			_Lines.RemoveAt(_Lines.Count - 1);
		_WrittenAt = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
	}

	public string FilePath => _Path;

	public int Version { get; private set; }

	/// <summary>
	/// False once the file was changed by someone else after it was read, or the context was
	/// closed: its lines and editors no longer match the file.
	/// </summary>
	public bool IsValid => _Lines != null && (!File.Exists(_Path) || File.GetLastWriteTimeUtc(_Path) == _WrittenAt);

	public string[] Lines => _Lines?.ToArray();

	public void Close()
	{
		_Lines = null;
		_Editors.Clear();
	}

	/// <summary>
	/// An editor over the whole lines that the range touches.
	/// </summary>
	public CommandOptions CreateEditor(SourceRange range)
	{
		return AddEditor(range.InclusiveStart.Line, range.ExclusiveEnd.Line - range.InclusiveStart.Line + 1);
	}

	/// <summary>
	/// Inserts the lines before the given line (the end of the file for a line past it) and
	/// returns an editor over them.
	/// </summary>
	public CommandOptions InsertLines(int line, string[] lines)
	{
		line = Math.Max(0, Math.Min(line, _Lines.Count));
		CommandOptions editor = AddEditor(line, 0);
		editor.ReplaceLines(lines);
		return editor;
	}

	public CommandOptions AppendLines(string[] lines)
	{
		return InsertLines(_Lines.Count, lines);
	}

	CommandOptions AddEditor(int startLine, int lineCount)
	{
		var editor = new CommandOptions(this, startLine, lineCount);
		_Editors.Add(editor);
		return editor;
	}

	internal string[] GetLines(int startLine, int lineCount)
	{
		CheckValid();
		return _Lines.Skip(startLine).Take(lineCount).ToArray();
	}

	/// <summary>
	/// Replaces lineCount lines at startLine and moves the editors below them by the difference.
	/// </summary>
	internal void ReplaceLines(CommandOptions source, int startLine, int lineCount, string[] lines)
	{
		CheckValid();
		_Lines.RemoveRange(startLine, Math.Min(lineCount, _Lines.Count - startLine));
		_Lines.InsertRange(startLine, lines);
		int delta = lines.Length - lineCount;
		foreach (var editor in _Editors)
			if (editor != source && editor.StartLine >= startLine + lineCount)
				editor.Move(delta);
		Version++;
		Save();
	}

	void CheckValid()
	{
		if (!IsValid)
			throw new Exception(_Path + " was changed outside the editor after it was read");
	}

	void Save()
	{
		string text = string.Join(_NewLine, _Lines);
		if (_EndsWithNewLine && _Lines.Count > 0)
			text += _NewLine;
		File.WriteAllText(_Path, text);
		_WrittenAt = File.GetLastWriteTimeUtc(_Path);
	}

	public override string ToString() => _Path;
}
