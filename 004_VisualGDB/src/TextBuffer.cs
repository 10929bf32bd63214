using System.Collections.Generic;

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
	/// Splits the text at "\r\n", "\n" and "\r"; each line keeps its own line break. The last line
	/// has none (it is empty when the text ends with a line break).
	/// </summary>
	public TextBuffer(string text)
	{
		text = text ?? "";
		int start = 0;
		for (int i = 0; i < text.Length; i++)
		{
			if (text[i] != '\n' && text[i] != '\r')
				continue;
			int breakLength = (text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') ? 2 : 1;
			_Lines.Add(new TextLine(text.Substring(start, i - start), text.Substring(i, breakLength)));
			i += breakLength - 1;
			start = i + 1;
		}
		_Lines.Add(new TextLine(text.Substring(start), null));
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
