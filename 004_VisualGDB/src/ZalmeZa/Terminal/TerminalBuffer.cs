using System;
using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.Terminal
{
	/// <summary>
	/// One screen buffer of a terminal (the main one with its scrollback, or the alternate one):
	/// the text document of the host control, its line table, and the document line shown at the
	/// top of the screen.
	/// </summary>
	public class TerminalBuffer
	{
		readonly ITerminalHost host;
		public readonly TerminalDocument Attributes = new TerminalDocument();
		public readonly IEditableDocument2 Document;

		/// <summary>
		/// The document line of screen line 0; the lines above it are the scrollback.
		/// </summary>
		public int WindowStart;

		public TerminalBuffer(ITerminalHost host)
		{
			this.host = host;
			Document = host.CreateEmptyDocument(Attributes);
		}

		public int DisplayWidth
		{
			get { return Math.Max(1, host.VisibleColumns); }
		}

		public int DisplayHeight
		{
			get { return Math.Max(1, host.VisibleLines); }
		}

		/// <summary>
		/// Adds empty lines at the end until the document holds the line.
		/// </summary>
		public void EnsureLine(int line)
		{
			while (Document.LineCount <= line)
			{
				Attributes.InsertLines(Document.LineCount, 1);
				Document.AppendLine("");
			}
		}

		/// <summary>
		/// Inserts empty lines before the line (at the end, when it is past the last one).
		/// </summary>
		public void InsertLines(int line, int count)
		{
			if (count <= 0)
				return;
			if (line >= Document.LineCount)
			{
				EnsureLine(line + count - 1);
				return;
			}
			Attributes.InsertLines(line, count);
			Document.InsertText(new SourceCoordinates(line, 0), new string('\n', count));
		}

		public void RemoveLines(int line, int count)
		{
			count = Math.Min(count, Document.LineCount - line);
			if (line < 0 || count <= 0)
				return;
			Attributes.RemoveLines(line, count);
			Document.RemoveLines(line, count);
		}

		/// <summary>
		/// Adds the lines of the text at the end; the screen then starts below them.
		/// </summary>
		public void Append(string text)
		{
			foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
			{
				Attributes.InsertLines(Document.LineCount, 1);
				Document.AppendLine(line);
			}
			WindowStart = Document.LineCount;
		}

		public void Clear()
		{
			Document.ResetContent();
			Attributes.Clear();
			WindowStart = 0;
		}
	}
}
