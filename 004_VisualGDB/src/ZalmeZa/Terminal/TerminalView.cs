using System;
using System.Diagnostics;
using ZalmeZa.Editor.Coordinates;

namespace ZalmeZa.Terminal
{
	/// <summary>
	/// The screen of a VT100/xterm-style terminal over the documents of its host control: the
	/// cursor (column and line of the screen, from 0), the screen's first line in the document
	/// (the lines above it are the scrollback), the scroll region, the current cell attributes, tab
	/// stops, the main and alternate buffers, and the edits that the control sequences make. A
	/// subclass parses the sequences (TerminalEmulator2).
	/// </summary>
	public class TerminalView
	{
		protected readonly ITerminalHost Host;
		protected readonly TabStops TabStops = new TabStops();

		/// <summary>
		/// The attributes that written text gets (SGR).
		/// </summary>
		protected CellAttributes CurrentAttributes;

		/// <summary>
		/// Written text moves the rest of the line right instead of overwriting it (IRM).
		/// </summary>
		protected bool InsertMode;

		readonly TerminalBuffer mainBuffer;
		TerminalBuffer alternateBuffer, buffer;
		LineCursor cursor, mainCursor;
		bool scrollRegionSet;
		int scrollTop, scrollBottom;
		int updateDepth;
		char lastCharacter = ' ';
		string statusText;

		public TerminalView(ITerminalHost host)
		{
			Host = host;
			buffer = mainBuffer = new TerminalBuffer(host);
			buffer.Document.Activate();
		}

		public event EventHandler StatusTextChanged;

		/// <summary>
		/// The title that the program running in the terminal set (OSC 0/2), e.g. "user@host: ~/src".
		/// </summary>
		public string StatusText
		{
			get { return statusText; }
			set
			{
				if (value == statusText)
					return;
				statusText = value;
				StatusTextChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public TerminalBuffer Buffer
		{
			get { return buffer; }
		}

		int Columns
		{
			get { return buffer.DisplayWidth; }
		}

		int Lines
		{
			get { return buffer.DisplayHeight; }
		}

		int CursorDocumentLine
		{
			get { return buffer.WindowStart + cursor.Line; }
		}

		/// <summary>
		/// Kept inside the screen when set.
		/// </summary>
		public LineCursor Cursor
		{
			get { return cursor; }
			set { SetCursor(Math.Max(0, Math.Min(value.Column, Columns - 1)), Math.Max(0, Math.Min(value.Line, Lines - 1))); }
		}

		void SetCursor(int column, int line)
		{
			cursor = new LineCursor(column, line);
			buffer.EnsureLine(CursorDocumentLine);
			if (updateDepth == 0)
				UpdateCaret();
		}

		/// <summary>
		/// 0 shows the main buffer, 1 the alternate one (full-screen programs); entering the
		/// alternate buffer clears it, leaving it puts the cursor back where it was in the main one.
		/// </summary>
		protected int ActiveBuffer
		{
			get { return buffer == mainBuffer ? 0 : 1; }
			set
			{
				TerminalBuffer target = value == 0 ? mainBuffer : (alternateBuffer ?? (alternateBuffer = new TerminalBuffer(Host)));
				if (target == buffer)
					return;
				if (target == mainBuffer)
					cursor = mainCursor;
				else
				{
					mainCursor = cursor;
					alternateBuffer.Clear();
				}
				buffer = target;
				buffer.EnsureLine(CursorDocumentLine);
				buffer.Document.Activate();
				Host.ClearSelection(true);
				Host.RequestForcibleCursorUpdating();
				Host.Update(ITerminalHost.UpdateFlags.Reset | ITerminalHost.UpdateFlags.Recalculate | ITerminalHost.UpdateFlags.Invalidate);
				if (updateDepth == 0)
					UpdateCaret();
			}
		}

		protected bool ScrollRegionSet
		{
			get { return scrollRegionSet; }
		}

		protected int ScrollTop
		{
			get { return scrollRegionSet ? Math.Min(scrollTop, Lines - 1) : 0; }
		}

		protected int ScrollBottom
		{
			get { return scrollRegionSet ? Math.Min(scrollBottom, Lines - 1) : Lines - 1; }
		}

		/// <summary>
		/// Limits scrolling to the screen lines top..bottom (from 0) and homes the cursor.
		/// </summary>
		protected void SetScrollRegion(int top, int bottom)
		{
			scrollRegionSet = true;
			scrollTop = Math.Max(0, top);
			scrollBottom = bottom;
			Cursor = new LineCursor(0, 0);
		}

		protected void ResetScrollRegion()
		{
			scrollRegionSet = false;
		}

		protected void BeginUpdate()
		{
			updateDepth++;
		}

		/// <summary>
		/// The outermost call shows the changes: caret, scroll position and the text.
		/// </summary>
		protected void EndUpdate()
		{
			if (--updateDepth > 0)
				return;
			updateDepth = 0;
			UpdateCaret();
			Host.Update(ITerminalHost.UpdateFlags.Invalidate | ITerminalHost.UpdateFlags.Recalculate);
		}

		void UpdateCaret()
		{
			Host.LineOffset = buffer.WindowStart;
			Host.MoveCaret(new SourceCoordinates(CursorDocumentLine, Math.Min(cursor.Column, Columns - 1)));
		}

		public void InvalidateScreen()
		{
			if (updateDepth == 0)
				Host.Update(ITerminalHost.UpdateFlags.Invalidate);
		}

		[Conditional("DEBUG")]
		protected void LogSequence(string text)
		{
			Debug.WriteLine(text);
		}

		/// <summary>
		/// Moves the cursor within the screen. With scroll set, moving down past the bottom of the
		/// scroll region scrolls it up (without a region the top lines go to the scrollback) and
		/// moving up past its top scrolls it down.
		/// </summary>
		protected void MoveCursor(int dx, int dy, bool scroll)
		{
			int column = Math.Max(0, Math.Min(cursor.Column + dx, Columns - 1));
			int line = cursor.Line + dy;
			if (scroll)
			{
				int top = ScrollTop, bottom = ScrollBottom;
				if (cursor.Line <= bottom && line > bottom)
				{
					if (scrollRegionSet)
						DeleteLines(top, line - bottom);
					else
						buffer.WindowStart += line - bottom;
					line = bottom;
				}
				else if (cursor.Line >= top && line < top)
				{
					InsertLines(top, top - line, true);
					line = top;
				}
			}
			SetCursor(column, Math.Max(0, Math.Min(line, Lines - 1)));
		}

		/// <summary>
		/// After the last column the cursor waits for the next character to wrap; a control
		/// character ends the wait and leaves it in the last column.
		/// </summary>
		protected void ClearPendingWrap()
		{
			if (cursor.Column >= Columns)
				cursor = new LineCursor(Columns - 1, cursor.Line);
		}

		/// <summary>
		/// Writes the text at the cursor with the current attributes, wrapping at the right edge.
		/// Without advance the cursor stays and the text ends at the right edge (erasing characters).
		/// </summary>
		protected void WriteText(string text, bool advance)
		{
			if (string.IsNullOrEmpty(text))
				return;
			int columns = Columns;
			int column = cursor.Column;
			int position = 0;
			while (position < text.Length)
			{
				if (column >= columns)
				{
					if (!advance)
						break;
					buffer.Attributes.MarkWrapped(CursorDocumentLine);
					cursor = new LineCursor(0, cursor.Line);
					MoveCursor(0, 1, true);
					column = 0;
				}
				int count = Math.Min(text.Length - position, columns - column);
				PutText(CursorDocumentLine, column, text.Substring(position, count), advance && InsertMode);
				position += count;
				if (!advance)
					return;
				column += count;
			}
			lastCharacter = text[text.Length - 1];
			cursor = new LineCursor(column, cursor.Line);
			if (updateDepth == 0)
				UpdateCaret();
		}

		void PutText(int line, int column, string text, bool insert)
		{
			buffer.EnsureLine(line);
			IEditableDocument2 document = buffer.Document;
			int oldLength = document.GetLine(line).Length;
			if (oldLength < column)
				document.ReplaceLineSubstring(new SourceCoordinates(line, oldLength), 0, new string(' ', column - oldLength) + text);
			else
				document.ReplaceLineSubstring(new SourceCoordinates(line, column), insert ? 0 : Math.Min(text.Length, oldLength - column), text);
			int length = document.GetLine(line).Length;
			if (insert)
			{
				if (length > Columns)
				{
					document.ReplaceLineSubstring(new SourceCoordinates(line, Columns), length - Columns, "");
					length = Columns;
				}
				buffer.Attributes.ShiftCells(line, column, text.Length, length);
			}
			if (Host.NeedsLineAttributes)
				buffer.Attributes.SetCells(line, column, text.Length, length, CurrentAttributes);
			buffer.Attributes.OnLineWritten(line);
			if (length > oldLength)
				Host.OnLineLengthIncreased(line);
		}

		/// <summary>
		/// Repeats the last written character (REP).
		/// </summary>
		protected void RepeatLastCharacter(int count)
		{
			WriteText(new string(lastCharacter, Math.Max(0, Math.Min(count, Columns * Lines))), true);
		}

		/// <summary>
		/// Inserts count characters at the cursor; the characters pushed past the right edge are lost
		/// (ICH).
		/// </summary>
		protected void InsertCharacters(int count, char character)
		{
			int line = CursorDocumentLine;
			int column = Math.Min(cursor.Column, Columns - 1);
			int oldLength = buffer.Document.GetLine(line).Length;
			if (count <= 0 || column >= oldLength)
				return;
			count = Math.Min(count, Columns - column);
			buffer.Document.ReplaceLineSubstring(new SourceCoordinates(line, column), 0, new string(character, count));
			int length = oldLength + count;
			if (length > Columns)
			{
				buffer.Document.ReplaceLineSubstring(new SourceCoordinates(line, Columns), length - Columns, "");
				length = Columns;
			}
			buffer.Attributes.ShiftCells(line, column, count, length);
			InvalidateScreen();
		}

		/// <summary>
		/// Removes count characters at the cursor; the rest of the line moves left (DCH).
		/// </summary>
		protected void DeleteCharacters(int count)
		{
			int line = CursorDocumentLine;
			int column = Math.Min(cursor.Column, Columns - 1);
			int oldLength = buffer.Document.GetLine(line).Length;
			if (count <= 0 || column >= oldLength)
				return;
			count = Math.Min(count, oldLength - column);
			buffer.Document.ReplaceLineSubstring(new SourceCoordinates(line, column), count, "");
			buffer.Attributes.ShiftCells(line, column, -count, oldLength - count);
			InvalidateScreen();
		}

		/// <summary>
		/// Inserts count empty lines at the screen line; the lines pushed past the bottom of the
		/// scroll region are lost (IL, and scrolling down).
		/// </summary>
		protected void InsertLines(int line, int count, bool invalidate)
		{
			int bottom = ScrollBottom;
			if (line < 0 || line > bottom || count <= 0)
				return;
			count = Math.Min(count, bottom - line + 1);
			int first = buffer.WindowStart + line, last = buffer.WindowStart + bottom;
			if (first >= buffer.Document.LineCount)
				return;
			buffer.InsertLines(first, count);
			buffer.RemoveLines(last + 1, count);
			buffer.EnsureLine(CursorDocumentLine);
			if (invalidate)
				InvalidateScreen();
		}

		/// <summary>
		/// Removes count lines at the screen line; empty lines come in at the bottom of the scroll
		/// region (DL, and scrolling up within a region).
		/// </summary>
		protected void DeleteLines(int line, int count)
		{
			int bottom = ScrollBottom;
			if (line < 0 || line > bottom || count <= 0)
				return;
			count = Math.Min(count, bottom - line + 1);
			int first = buffer.WindowStart + line, last = buffer.WindowStart + bottom;
			int lineCount = buffer.Document.LineCount;
			if (first >= lineCount)
				return;
			int removed = Math.Min(count, lineCount - first);
			buffer.RemoveLines(first, removed);
			if (last + 1 < lineCount)
				buffer.InsertLines(last + 1 - removed, removed);
			buffer.EnsureLine(CursorDocumentLine);
			InvalidateScreen();
		}

		protected void EraseLine(EraseLineMode mode)
		{
			int line = CursorDocumentLine;
			int column = Math.Min(cursor.Column, Columns - 1);
			int length = buffer.Document.GetLine(line).Length;
			switch (mode)
			{
				case EraseLineMode.Right:
					if (column < length)
						TruncateLine(line, column);
					break;

				case EraseLineMode.Left:
					int end = Math.Min(column + 1, length);
					buffer.Document.ReplaceLineSubstring(new SourceCoordinates(line, 0), end, new string(' ', end));
					buffer.Attributes.SetCells(line, 0, end, length, default(CellAttributes));
					break;

				case EraseLineMode.All:
					TruncateLine(line, 0);
					break;
			}
		}

		void TruncateLine(int line, int length)
		{
			int oldLength = buffer.Document.GetLine(line).Length;
			if (oldLength <= length)
				return;
			buffer.Document.ReplaceLineSubstring(new SourceCoordinates(line, length), oldLength - length, "");
			buffer.Attributes.ShiftCells(line, length, length - oldLength, length);
		}

		protected void EraseDisplay(EraseDisplayMode mode)
		{
			int line = CursorDocumentLine;
			switch (mode)
			{
				case EraseDisplayMode.Below:
					EraseLine(EraseLineMode.Right);
					buffer.RemoveLines(line + 1, buffer.Document.LineCount - line - 1);
					break;

				case EraseDisplayMode.Above:
					for (int i = buffer.WindowStart; i < line; i++)
						TruncateLine(i, 0);
					EraseLine(EraseLineMode.Left);
					break;

				case EraseDisplayMode.All:
					buffer.RemoveLines(buffer.WindowStart, buffer.Document.LineCount - buffer.WindowStart);
					buffer.EnsureLine(line);
					Host.ClearSelection(true);
					break;
			}
		}

		/// <summary>
		/// Keeps the cursor on the screen after the control changed its size.
		/// </summary>
		public void UpdateAllLayout()
		{
			if (cursor.Line >= Lines)
			{
				buffer.WindowStart += cursor.Line - Lines + 1;
				cursor = new LineCursor(cursor.Column, Lines - 1);
			}
			UpdateCaret();
			Host.Update(ITerminalHost.UpdateFlags.Recalculate | ITerminalHost.UpdateFlags.Invalidate);
		}

		/// <summary>
		/// The screen cell of a document position.
		/// </summary>
		public LineCursor FromTerminalCoordinates(SourceCoordinates position)
		{
			return new LineCursor(position.CharOffset, position.Line - buffer.WindowStart);
		}

		/// <summary>
		/// The line break that copied text gets after a document line: none after a line that
		/// wrapped into the next one, otherwise the default (null).
		/// </summary>
		public string FileNameMapping(int line)
		{
			return buffer.Attributes.GetAttributes(line).IsWrapped ? "" : null;
		}

		/// <summary>
		/// The text of a screen line, or null for a line that holds nothing yet.
		/// </summary>
		public string ReadLineAlreadyInBuffer(int line)
		{
			int documentLine = buffer.WindowStart + line;
			if (line < 0 || documentLine >= buffer.Document.LineCount)
				return null;
			return buffer.Document.GetLine(documentLine);
		}

		/// <summary>
		/// The plain view reports no mouse events to the program; the emulator does.
		/// </summary>
		public virtual void HandleMouse(InputEvents inputEvent)
		{
		}

		/// <summary>
		/// Default attributes, no insert mode, no scroll region, a visible cursor (DECSTR).
		/// </summary>
		public virtual void SoftReset()
		{
			CurrentAttributes = default(CellAttributes);
			InsertMode = false;
			scrollRegionSet = false;
			Host.HideCursor = false;
		}

		/// <summary>
		/// SoftReset, plus the main buffer with its screen cleared, the cursor home and the default
		/// tab stops (RIS).
		/// </summary>
		public virtual void Reset()
		{
			SoftReset();
			ActiveBuffer = 0;
			TabStops.Reset();
			EraseDisplay(EraseDisplayMode.All);
			Cursor = new LineCursor(0, 0);
			InvalidateScreen();
		}
	}
}
