using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The text of an editor document as a list of lines. Readers that walk several lines hold
/// TextLock while they do.
/// </summary>
public class TextBuffer
{
	private static readonly TextLine LinePastEnd = new TextLine(null, null);

	private readonly List<TextLine> _Lines = new List<TextLine>();

	public object TextLock { get; } = new object();

	/// <summary>
	/// Raised after SetContent (or Text) changed the text; the arguments name the edit's source.
	/// </summary>
	public EditorEvent<TextBuffer, EditorEventArgs> ContentChanged { get; } = new EditorEvent<TextBuffer, EditorEventArgs>();

	public TextBuffer(string text)
	{
		Split(text, _Lines);
	}

	/// <summary>
	/// Splits the text at "\r\n", "\n" and "\r"; each line keeps its own line break. The last line
	/// has none (it is empty when the text ends with a line break).
	/// </summary>
	private static void Split(string text, List<TextLine> lines)
	{
		text = text ?? "";
		int start = 0;
		for (int i = 0; i < text.Length; i++)
		{
			if (text[i] != '\n' && text[i] != '\r')
				continue;
			int breakLength = (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') ? 2 : 1;
			lines.Add(new TextLine(text.Substring(start, i - start), text.Substring(i, breakLength)));
			i += breakLength - 1;
			start = i + 1;
		}
		lines.Add(new TextLine(text.Substring(start), null));
	}

	/// <summary>
	/// The whole text, line breaks included. Setting it replaces the text (an edit with no source).
	/// </summary>
	public string Text
	{
		get
		{
			lock (TextLock)
				return string.Concat(_Lines.Select(l => l.RawText));
		}
		set
		{
			SetContent(null, new[] { DocumentRun.FromText(value, ContentFormat.PlainText) });
		}
	}

	/// <summary>
	/// The lines of the text, with or without their line breaks.
	/// </summary>
	public string[] GetAllContent(bool withLineBreaks)
	{
		lock (TextLock)
			return _Lines.Select(l => withLineBreaks ? l.RawText : l.Text).ToArray();
	}

	/// <summary>
	/// Applies the runs in their order: each replaces its range (clamped to the text: a line past
	/// the end stands for the end of the text, a column past a line's end for the end of that line
	/// before its break), then ContentChanged is raised once with the source.
	/// </summary>
	public void SetContent(InsertInfo source, DocumentRun[] runs)
	{
		AppliedEdit edit = null;
		lock (TextLock)
		{
			foreach (var run in runs)
			{
				string text = string.Concat(_Lines.Select(l => l.RawText));
				int start = GetOffset(run.Range.InclusiveStart), end = Math.Max(start, GetOffset(run.Range.ExclusiveEnd));
				var replaced = new ZalmeZa.Editor.Coordinates.SourceRange(GetCoordinates(start), GetCoordinates(end));
				_Lines.Clear();
				Split(text.Substring(0, start) + run.Text + text.Substring(end), _Lines);
				edit = new AppliedEdit(replaced, run.Text, GetCoordinates(start + (run.Text ?? "").Length));
			}
		}
		ContentChanged.Raise(this, new EditorEventArgs(source, edit));
	}

	/// <summary>
	/// The line and column of an offset into the text (GetOffset's inverse); an offset past the
	/// end gives the end of the text.
	/// </summary>
	private ZalmeZa.Editor.Coordinates.SourceCoordinates GetCoordinates(int offset)
	{
		for (int i = 0; i < _Lines.Count; i++)
		{
			int length = _Lines[i].RawText.Length;
			if (offset <= _Lines[i].Text.Length || i == _Lines.Count - 1)
				return new ZalmeZa.Editor.Coordinates.SourceCoordinates(i, Math.Max(0, Math.Min(offset, _Lines[i].Text.Length)));
			offset -= length;
		}
		return new ZalmeZa.Editor.Coordinates.SourceCoordinates(0, 0);
	}

	private int GetOffset(ZalmeZa.Editor.Coordinates.SourceCoordinates position)
	{
		int offset = 0;
		for (int i = 0; i < _Lines.Count; i++)
		{
			if (i == position.Line)
				return offset + Math.Min(Math.Max(position.CharOffset, 0), _Lines[i].Text.Length);
			offset += _Lines[i].RawText.Length;
		}
		return offset;
	}

	public int NumberOfLines
	{
		get
		{
			lock (TextLock)
				return _Lines.Count;
		}
	}

	/// <summary>
	/// A line number outside the buffer gives a line whose text is null.
	/// </summary>
	public TextLine GetLine(int line)
	{
		lock (TextLock)
			return line >= 0 && line < _Lines.Count ? _Lines[line] : LinePastEnd;
	}
}
