using System;

/// <summary>
/// An editable range of whole lines in a ParseContext2 (one statement of a file). Edits above it
/// move it; its own edits resize it.
/// </summary>
public class CommandOptions
{
	public readonly ParseContext2 Context;

	public int StartLine { get; private set; }
	public int LineCount { get; private set; }

	internal CommandOptions(ParseContext2 context, int startLine, int lineCount)
	{
		Context = context;
		StartLine = startLine;
		LineCount = lineCount;
	}

	internal void Move(int delta)
	{
		StartLine += delta;
	}

	public string[] GetLines() => Context.GetLines(StartLine, LineCount);

	public void ReplaceLines(string[] lines)
	{
		Context.ReplaceLines(this, StartLine, LineCount, lines);
		LineCount = lines.Length;
	}

	/// <summary>
	/// Removes the range; with removeLines false one empty line stays in its place.
	/// </summary>
	public void Delete(bool removeLines)
	{
		ReplaceLines(removeLines ? new string[0] : new[] { "" });
	}
}
