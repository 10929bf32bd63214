/*
 * Models an xterm-style screen plus scrollback. ProcessInput runs each received character through
 * a small state machine of ground, escape, CSI, OSC and charset states. Printable characters are
 * written with the current pen at the cursor. Line feeds at the bottom of the scroll region shift
 * rows, and rows leaving the top of a full-width main screen move into _History, capped at
 * MaxHistoryLines. Line numbers seen by callers count history first, then screen rows. The
 * alternate screen swaps in a fresh array and keeps the main one in _SavedMainScreen. The Reply,
 * Bell and TitleChanged events report back to the owner.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ManagedLibSSH2.Terminal
{
	/// <summary>
	/// The screen of an xterm-compatible terminal: the lines that scrolled off the top (up to
	/// MaxHistoryLines), the visible screen, the cursor, and the parser of the control and escape
	/// sequences that the remote side sends.
	/// </summary>
	public class TerminalModel
	{
		/// <summary>
		/// Bits combine; the two Default flags say the matching color index is ignored and the
		/// control's own color is used instead.
		/// </summary>
		[Flags]
		public enum CellAttributes : byte
		{
			None = 0,
			Bold = 1,
			Underline = 2,
			Inverse = 4,
			DefaultForeground = 8,
			DefaultBackground = 16,
		}

		/// <summary>
		/// One character cell; colors are indices 0..15 of the palette (8..15 the bright ones).
		/// </summary>
		public struct Cell
		{
			public char Character;
			public byte Foreground, Background;
			public CellAttributes Attributes;

			/// <summary>
			/// A space with both default colors; NewLine fills new lines with it.
			/// </summary>
			public static readonly Cell Blank = new Cell { Character = ' ', Attributes = CellAttributes.DefaultForeground | CellAttributes.DefaultBackground };
		}

		public const int MaxHistoryLines = 10000;

		/// <summary>
		/// Oldest first. The same arrays that left the screen are stored here, not copies.
		/// </summary>
		readonly List<Cell[]> _History = new List<Cell[]>();
		/// <summary>
		/// _SavedMainScreen is non-null exactly while the alternate screen is shown, which is what
		/// AlternateScreen tests.
		/// </summary>
		Cell[][] _Screen, _SavedMainScreen;
		int _Columns, _Lines;
		int _CursorRow, _CursorColumn, _SavedRow, _SavedColumn;
		/// <summary>
		/// Inclusive row bounds of the scroll region, 0-based; line feeds and scrolls act only
		/// inside it.
		/// </summary>
		int _ScrollTop, _ScrollBottom;
		/// <summary>
		/// Set when a character was printed in the last column. The wrap happens only when the next
		/// printable character arrives, so a line of exactly 80 characters followed by CR LF leaves
		/// no empty line.
		/// </summary>
		bool _WrapPending;
		/// <summary>
		/// Colors and attributes copied into every printed cell; SGR sequences change it.
		/// </summary>
		Cell _Pen = Cell.Blank;
		string _Title = "";

		enum State { Ground, Escape, Csi, Osc, OscEscape, Charset }
		State _State;
		/// <summary>
		/// Collects the parameter text of a CSI sequence or the text of an OSC sequence; it is
		/// cleared when one begins.
		/// </summary>
		readonly StringBuilder _Sequence = new StringBuilder();

		public bool AutoWrapLines { get; set; } = true;
		public bool ShowUnrecognizedCharactersAsHex { get; set; }
		public int LargeBlockCutoffPoint { get; set; }
		public bool CursorVisible { get; private set; } = true;
		public bool ApplicationCursorKeys { get; private set; }
		public bool AlternateScreen => _SavedMainScreen != null;

		public event EventHandler TitleChanged;
		public event EventHandler Bell;

		/// <summary>
		/// Answers the terminal owes the remote side (status and attribute reports).
		/// </summary>
		public event Action<string> Reply;

		public TerminalModel(int columns = 80, int lines = 24)
		{
			// Sizes below 1 are raised to 1 so the screen always has a cell for the cursor.
			_Columns = Math.Max(columns, 1);
			_Lines = Math.Max(lines, 1);
			_Screen = NewScreen(_Lines, _Columns);
			_ScrollBottom = _Lines - 1;
		}

		public string FullTitle => _Title;

		public (int lines, int columns) GetScreenSize() => (_Lines, _Columns);

		/// <summary>
		/// History lines first, then the screen.
		/// </summary>
		public int LineCount => _History.Count + _Lines;
		public int HistoryLineCount => _History.Count;
		/// <summary>
		/// Absolute line index of the cursor, in the same numbering as GetLine.
		/// </summary>
		public int CursorLine => _History.Count + _CursorRow;
		public int CursorColumn => _CursorColumn;

		/// <summary>
		/// Returns the live array, not a copy. History lines come first, then screen rows.
		/// </summary>
		public Cell[] GetLine(int index) => index < _History.Count ? _History[index] : _Screen[index - _History.Count];

		public string GetLineText(int index)
		{
			var line = GetLine(index);
			var sb = new StringBuilder(line.Length);
			foreach (var c in line)
				sb.Append(c.Character == '\0' ? ' ' : c.Character);
			// NUL cells read as spaces and trailing spaces are cut, so a blank line yields "".
			return sb.ToString().TrimEnd(' ');
		}

		static Cell[][] NewScreen(int lines, int columns)
		{
			var screen = new Cell[lines][];
			for (int i = 0; i < lines; i++)
				screen[i] = NewLine(columns);
			return screen;
		}

		static Cell[] NewLine(int columns)
		{
			var line = new Cell[columns];
			for (int i = 0; i < columns; i++)
				line[i] = Cell.Blank;
			return line;
		}

		/// <summary>
		/// Clears the screen and the history and puts every mode back to its start value.
		/// </summary>
		public void Reset()
		{
			_History.Clear();
			_Screen = NewScreen(_Lines, _Columns);
			_SavedMainScreen = null;
			_CursorRow = _CursorColumn = _SavedRow = _SavedColumn = 0;
			_ScrollTop = 0;
			_ScrollBottom = _Lines - 1;
			_WrapPending = false;
			_Pen = Cell.Blank;
			_State = State.Ground;
			CursorVisible = true;
			ApplicationCursorKeys = false;
		}

		/// <summary>
		/// A narrower screen cuts its lines, a wider one pads them; lines that no longer fit go to
		/// the history, and missing ones come back from it, so the cursor stays on its text.
		/// </summary>
		public void Resize(int columns, int lines)
		{
			columns = Math.Max(columns, 1);
			lines = Math.Max(lines, 1);
			if (columns == _Columns && lines == _Lines)
				return;
			// Works on a list of the current rows, so rows can be moved to and from history before
			// the new screen is built.
			var all = new List<Cell[]>(_Screen);
			int cursorRow = _CursorRow;
			// Blank rows below the cursor are dropped first. Shrinking from 24 to 20 lines with
			// the cursor on row 5 loses only trailing blank rows and pushes nothing into history.
			while (all.Count > lines && all.Count - 1 > cursorRow && IsBlank(all[all.Count - 1]))
				all.RemoveAt(all.Count - 1);
			// Any remaining excess leaves from the top, into history on the main screen only. The
			// cursor moves up with its text, so row 23 becomes row 19 when four rows go.
			while (all.Count > lines)
			{
				if (!AlternateScreen)
					AddToHistory(all[0]);
				all.RemoveAt(0);
				cursorRow--;
			}
			// Growing pulls the newest history lines back above the screen and moves the cursor
			// down with them. Without history, blank rows are added at the bottom.
			while (all.Count < lines)
			{
				if (!AlternateScreen && _History.Count > 0)
				{
					all.Insert(0, _History[_History.Count - 1]);
					_History.RemoveAt(_History.Count - 1);
					cursorRow++;
				}
				else
					all.Add(NewLine(columns));
			}
			// Every screen and history line is cut or padded to the new width, so GetLine always
			// returns arrays of the current column count.
			for (int i = 0; i < all.Count; i++)
				all[i] = Fit(all[i], columns);
			for (int i = 0; i < _History.Count; i++)
				_History[i] = Fit(_History[i], columns);
			_Screen = all.ToArray();
			// While the alternate screen is shown, the saved main screen is replaced by a blank
			// one of the new size.
			if (_SavedMainScreen != null)
				_SavedMainScreen = NewScreen(lines, columns);
			_Columns = columns;
			_Lines = lines;
			// The scroll region goes back to the full screen, and the cursor is clamped into the
			// new bounds.
			_ScrollTop = 0;
			_ScrollBottom = lines - 1;
			_CursorRow = Clamp(cursorRow, 0, lines - 1);
			_CursorColumn = Clamp(_CursorColumn, 0, columns - 1);
			_WrapPending = false;
		}

		static bool IsBlank(Cell[] line)
		{
			foreach (var c in line)
				if (c.Character != ' ' || (c.Attributes & CellAttributes.DefaultBackground) == 0)
					return false;
			return true;
		}

		static Cell[] Fit(Cell[] line, int columns)
		{
			// A line that already fits is returned as the same array; otherwise it is copied and
			// padded with blank cells.
			if (line.Length == columns)
				return line;
			var result = NewLine(columns);
			Array.Copy(line, result, Math.Min(columns, line.Length));
			return result;
		}

		static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);

		void AddToHistory(Cell[] line)
		{
			_History.Add(line);
			// Past 10000 lines the oldest line is dropped, one per added line.
			if (_History.Count > MaxHistoryLines)
				_History.RemoveAt(0);
		}

		/// <summary>
		/// Feeds text received from the remote side.
		/// </summary>
		public void ProcessInput(string text)
		{
			foreach (char ch in text)
				ProcessChar(ch);
		}

		void ProcessChar(char ch)
		{
			switch (_State)
			{
				case State.Ground:
					// Control characters and DEL go to ProcessControl; everything else prints,
					// including non-ASCII characters.
					if (ch < ' ' || ch == '\x7f')
						ProcessControl(ch);
					else
						Print(ch);
					break;
				case State.Escape:
					ProcessEscape(ch);
					break;
				case State.Csi:
					// A byte in 0x40..0x7E ends the sequence and is its final letter. Digits, ';'
					// and prefixes such as '?' are collected in _Sequence.
					if (ch >= 0x40 && ch <= 0x7e)
					{
						_State = State.Ground;
						ProcessCsi(_Sequence.ToString(), ch);
					}
					else if (ch == '\x1b')
						_State = State.Escape;
					else if (ch < ' ')
						ProcessControl(ch);
					else
						_Sequence.Append(ch);
					break;
				case State.Osc:
					// OSC text ends at BEL or at ESC followed by a backslash.
					if (ch == '\x07')
						EndOsc();
					else if (ch == '\x1b')
						_State = State.OscEscape;
					else
						_Sequence.Append(ch);
					break;
				case State.OscEscape:
					// ESC followed by anything but a backslash ends the OSC unprocessed and treats
					// that character as a new escape sequence.
					if (ch == '\\')
						EndOsc();
					else
					{
						_State = State.Escape;
						ProcessEscape(ch);
					}
					break;
				case State.Charset:
					// The character-set designator byte after ESC ( ) * + is consumed and ignored.
					_State = State.Ground;
					break;
			}
		}

		void ProcessControl(char ch)
		{
			switch (ch)
			{
				case '\x07':
					Bell?.Invoke(this, EventArgs.Empty);
					break;
				case '\b':
					_WrapPending = false;
					if (_CursorColumn > 0)
						_CursorColumn--;
					break;
				case '\t':
					// Tab stops fall every 8 columns: column 5 goes to 8, and column 78 on an
					// 80-column screen is held at 79.
					_CursorColumn = Math.Min(_Columns - 1, (_CursorColumn / 8 + 1) * 8);
					break;
				case '\n':
				case '\x0b':
				case '\x0c':
					LineFeed();
					break;
				case '\r':
					_WrapPending = false;
					_CursorColumn = 0;
					break;
				case '\x1b':
					_State = State.Escape;
					break;
				case '\x0e':
				case '\x0f':
				// Shift in and out, DEL and NUL are dropped silently.
				case '\x7f':
				case '\0':
					break;
				default:
					// Other control codes can be shown as hex, so 0x01 prints as <01>.
					if (ShowUnrecognizedCharactersAsHex)
						foreach (char c in string.Format("<{0:X2}>", (int)ch))
							Print(c);
					break;
			}
		}

		void ProcessEscape(char ch)
		{
			// Ground is set first, so only the branches that start a longer sequence change the
			// state again.
			_State = State.Ground;
			switch (ch)
			{
				case '[':
					_Sequence.Clear();
					_State = State.Csi;
					break;
				case ']':
					_Sequence.Clear();
					_State = State.Osc;
					break;
				case '(':
				case ')':
				case '*':
				case '+':
					_State = State.Charset;
					break;
				// ESC 7 and ESC 8 save and restore the cursor, sharing their slots with CSI s/u
				// and mode 1049.
				case '7':
					_SavedRow = _CursorRow;
					_SavedColumn = _CursorColumn;
					break;
				case '8':
					_CursorRow = _SavedRow;
					_CursorColumn = _SavedColumn;
					_WrapPending = false;
					break;
				case 'D':
					LineFeed();
					break;
				case 'E':
					_CursorColumn = 0;
					LineFeed();
					break;
				case 'M':
					ReverseLineFeed();
					break;
				// ESC c clears history and screen through Reset.
				case 'c':
					Reset();
					break;
				case '=':
				case '>':
					break;
				default:
					if (ShowUnrecognizedCharactersAsHex)
						foreach (char c in "<1B>" + ch)
							Print(c);
					break;
			}
		}

		void EndOsc()
		{
			_State = State.Ground;
			string osc = _Sequence.ToString();
			// Only "0;text" and "2;text" set the title. OSC text without a semicolon, or of
			// another kind, is dropped.
			int semicolon = osc.IndexOf(';');
			if (semicolon == -1)
				return;
			string kind = osc.Substring(0, semicolon);
			if (kind == "0" || kind == "2")
			{
				_Title = osc.Substring(semicolon + 1);
				TitleChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		void Print(char ch)
		{
			// A pending wrap is done here, so the wrap happens only when another character
			// actually needs the space.
			if (_WrapPending)
			{
				_WrapPending = false;
				_CursorColumn = 0;
				LineFeed();
			}
			// The cell is a struct copy of the pen, so later pen changes do not alter cells
			// already printed.
			var cell = _Pen;
			cell.Character = ch;
			_Screen[_CursorRow][_CursorColumn] = cell;
			// At the last column the cursor stays put. With auto-wrap off, further characters
			// overwrite that last cell.
			if (_CursorColumn < _Columns - 1)
				_CursorColumn++;
			else if (AutoWrapLines)
				_WrapPending = true;
		}

		void LineFeed()
		{
			_WrapPending = false;
			// Only a cursor on the region's bottom row scrolls. A cursor below the region moves
			// down until the last row and then stays.
			if (_CursorRow == _ScrollBottom)
				ScrollUp(_ScrollTop, _ScrollBottom, 1);
			else if (_CursorRow < _Lines - 1)
				_CursorRow++;
		}

		void ReverseLineFeed()
		{
			_WrapPending = false;
			if (_CursorRow == _ScrollTop)
				ScrollDown(_ScrollTop, _ScrollBottom, 1);
			else if (_CursorRow > 0)
				_CursorRow--;
		}

		/// <summary>
		/// Lines leaving the top of a full-screen region of the main screen go to the history.
		/// </summary>
		void ScrollUp(int top, int bottom, int count)
		{
			for (int n = 0; n < count; n++)
			{
				// Rows reach history only when the region starts at row 0 on the main screen; a
				// region of rows 5..20 scrolls without saving anything.
				if (top == 0 && !AlternateScreen)
					AddToHistory(_Screen[0]);
				for (int i = top; i < bottom; i++)
					_Screen[i] = _Screen[i + 1];
				// The new bottom row takes the pen's background, through BlankCell.
				_Screen[bottom] = BlankLine();
			}
		}

		void ScrollDown(int top, int bottom, int count)
		{
			for (int n = 0; n < count; n++)
			{
				for (int i = bottom; i > top; i--)
					_Screen[i] = _Screen[i - 1];
				_Screen[top] = BlankLine();
			}
		}

		Cell[] BlankLine()
		{
			var line = new Cell[_Columns];
			for (int i = 0; i < _Columns; i++)
				line[i] = BlankCell();
			return line;
		}

		/// <summary>
		/// Erased cells keep the current background color.
		/// </summary>
		Cell BlankCell()
		{
			// The foreground is always the default, while the background copies the pen's color
			// and its default flag.
			var cell = Cell.Blank;
			cell.Background = _Pen.Background;
			cell.Attributes = CellAttributes.DefaultForeground | (_Pen.Attributes & CellAttributes.DefaultBackground);
			return cell;
		}

		void ProcessCsi(string parameters, char final)
		{
			// A leading '?', '>' or '=' is stripped before parsing. Only '?' marks the sequence as
			// private, which matters for h, l and c.
			bool isPrivate = parameters.StartsWith("?");
			if (isPrivate || parameters.StartsWith(">") || parameters.StartsWith("="))
				parameters = parameters.Substring(1);
			var args = new List<int>();
			foreach (var part in parameters.Split(';'))
				args.Add(int.TryParse(part, out int v) ? v : -1);
			// Arg treats a missing, empty or 0 argument as the default, so ESC [0A still moves one
			// row. ArgOrZero keeps 0 for the erase modes.
			int Arg(int i, int def) => i < args.Count && args[i] > 0 ? args[i] : def;
			int ArgOrZero(int i) => i < args.Count && args[i] >= 0 ? args[i] : 0;

			// SGR leaves any pending wrap in place, because it does not move the cursor.
			if (final != 'm')
				_WrapPending = false;
			switch (final)
			{
				// Moving up or down stops at the region's margin when the cursor is inside the
				// region, and at the screen edge otherwise.
				case 'A': _CursorRow = Math.Max(_CursorRow - Arg(0, 1), _CursorRow >= _ScrollTop ? _ScrollTop : 0); break;
				case 'B': _CursorRow = Math.Min(_CursorRow + Arg(0, 1), _CursorRow <= _ScrollBottom ? _ScrollBottom : _Lines - 1); break;
				case 'C': _CursorColumn = Math.Min(_CursorColumn + Arg(0, 1), _Columns - 1); break;
				case 'D': _CursorColumn = Math.Max(_CursorColumn - Arg(0, 1), 0); break;
				case 'E': _CursorRow = Math.Min(_CursorRow + Arg(0, 1), _Lines - 1); _CursorColumn = 0; break;
				case 'F': _CursorRow = Math.Max(_CursorRow - Arg(0, 1), 0); _CursorColumn = 0; break;
				case 'G':
				case '`': _CursorColumn = Clamp(Arg(0, 1) - 1, 0, _Columns - 1); break;
				case 'd': _CursorRow = Clamp(Arg(0, 1) - 1, 0, _Lines - 1); break;
				case 'H':
				case 'f':
					// Positions are 1-based: ESC [5;10H puts the cursor on row 4, column 9 in
					// 0-based terms. Out-of-range values are clamped to the screen.
					_CursorRow = Clamp(Arg(0, 1) - 1, 0, _Lines - 1);
					_CursorColumn = Clamp(Arg(1, 1) - 1, 0, _Columns - 1);
					break;
				case 'J': EraseInDisplay(ArgOrZero(0)); break;
				case 'K': EraseInLine(ArgOrZero(0)); break;
				case 'L':
					// Insert lines shifts rows from the cursor to the region's bottom down, and
					// rows pushed past the bottom are lost.
					if (_CursorRow >= _ScrollTop && _CursorRow <= _ScrollBottom)
						ScrollDown(_CursorRow, _ScrollBottom, Math.Min(Arg(0, 1), _ScrollBottom - _CursorRow + 1));
					break;
				case 'M':
					// Delete lines shifts rows up within the region in place, so deleted rows
					// never reach history.
					if (_CursorRow >= _ScrollTop && _CursorRow <= _ScrollBottom)
					{
						int count = Math.Min(Arg(0, 1), _ScrollBottom - _CursorRow + 1);
						for (int n = 0; n < count; n++)
						{
							for (int i = _CursorRow; i < _ScrollBottom; i++)
								_Screen[i] = _Screen[i + 1];
							_Screen[_ScrollBottom] = BlankLine();
						}
					}
					break;
				case 'P':
					{
						var line = _Screen[_CursorRow];
						// Delete characters: with 80 columns, cursor 10 and a count of 3, cells
						// 13..79 move to 10..76 and cells 77..79 are blanked.
						int count = Math.Min(Arg(0, 1), _Columns - _CursorColumn);
						Array.Copy(line, _CursorColumn + count, line, _CursorColumn, _Columns - _CursorColumn - count);
						for (int i = _Columns - count; i < _Columns; i++)
							line[i] = BlankCell();
						break;
					}
				case '@':
					{
						var line = _Screen[_CursorRow];
						// Insert characters shifts the rest of the line right; cells pushed past
						// the end are lost.
						int count = Math.Min(Arg(0, 1), _Columns - _CursorColumn);
						Array.Copy(line, _CursorColumn, line, _CursorColumn + count, _Columns - _CursorColumn - count);
						for (int i = _CursorColumn; i < _CursorColumn + count; i++)
							line[i] = BlankCell();
						break;
					}
				case 'X':
					// Erase characters blanks cells from the cursor without moving anything or the
					// cursor.
					for (int i = _CursorColumn; i < Math.Min(_Columns, _CursorColumn + Arg(0, 1)); i++)
						_Screen[_CursorRow][i] = BlankCell();
					break;
				case 'S': ScrollUp(_ScrollTop, _ScrollBottom, Arg(0, 1)); break;
				case 'T': ScrollDown(_ScrollTop, _ScrollBottom, Arg(0, 1)); break;
				case 'r':
					{
						// ESC [5;20r sets rows 4..19. A region with top not above bottom, or a
						// bottom beyond the screen, is ignored. A valid region also homes the
						// cursor.
						int top = Arg(0, 1) - 1, bottom = Arg(1, _Lines) - 1;
						if (top < bottom && bottom < _Lines)
						{
							_ScrollTop = top;
							_ScrollBottom = bottom;
							_CursorRow = 0;
							_CursorColumn = 0;
						}
						break;
					}
				case 's': _SavedRow = _CursorRow; _SavedColumn = _CursorColumn; break;
				case 'u': _CursorRow = _SavedRow; _CursorColumn = _SavedColumn; break;
				case 'm': SetGraphicRendition(args); break;
				case 'h':
				case 'l':
					if (isPrivate)
						foreach (int mode in args)
							SetPrivateMode(mode, final == 'h');
					break;
				case 'n':
					// Argument 5 answers with status OK. Argument 6 reports the cursor position,
					// 1-based, such as ESC [3;1R for row 2, column 0.
					if (ArgOrZero(0) == 5)
						Reply?.Invoke("\x1b[0n");
					else if (ArgOrZero(0) == 6)
						Reply?.Invoke(string.Format("\x1b[{0};{1}R", _CursorRow + 1, _CursorColumn + 1));
					break;
				case 'c':
					// The device-attributes answer is sent unless the request had the '?' prefix.
					if (!isPrivate)
						Reply?.Invoke("\x1b[?1;2c");
					break;
				default:
					if (ShowUnrecognizedCharactersAsHex)
						foreach (char c in "<1B>[" + parameters + final)
							Print(c);
					break;
			}
		}

		void EraseInDisplay(int mode)
		{
			// Mode 0 erases from the cursor to the end of the screen, 1 from the start through the
			// cursor, and 2 the whole screen. Mode 3 also clears the history.
			if (mode == 0)
			{
				EraseInLine(0);
				for (int i = _CursorRow + 1; i < _Lines; i++)
					_Screen[i] = BlankLine();
			}
			else if (mode == 1)
			{
				EraseInLine(1);
				for (int i = 0; i < _CursorRow; i++)
					_Screen[i] = BlankLine();
			}
			else if (mode == 2 || mode == 3)
			{
				for (int i = 0; i < _Lines; i++)
					_Screen[i] = BlankLine();
				if (mode == 3)
					_History.Clear();
			}
		}

		void EraseInLine(int mode)
		{
			var line = _Screen[_CursorRow];
			// Mode 0 erases from the cursor to the end of the line, 1 from the start through the
			// cursor, and 2 the whole line.
			int from = mode == 0 ? _CursorColumn : 0;
			int to = mode == 1 ? _CursorColumn : _Columns - 1;
			for (int i = from; i <= to && i < _Columns; i++)
				line[i] = BlankCell();
		}

		void SetPrivateMode(int mode, bool on)
		{
			switch (mode)
			{
				// Mode 1 switches the arrow key encoding that TranslateKey uses; mode 25 shows or
				// hides the cursor.
				case 1: ApplicationCursorKeys = on; break;
				case 7: AutoWrapLines = on; break;
				case 25: CursorVisible = on; break;
				case 47:
				case 1047:
				case 1049:
					// Switching into the alternate screen again while it is shown does nothing.
					// Mode 1049 also saves the cursor on entry and restores it on leaving.
					if (on && _SavedMainScreen == null)
					{
						if (mode == 1049)
						{
							_SavedRow = _CursorRow;
							_SavedColumn = _CursorColumn;
						}
						_SavedMainScreen = _Screen;
						_Screen = NewScreen(_Lines, _Columns);
					}
					else if (!on && _SavedMainScreen != null)
					{
						_Screen = _SavedMainScreen;
						_SavedMainScreen = null;
						if (mode == 1049)
						{
							_CursorRow = _SavedRow;
							_CursorColumn = _SavedColumn;
						}
					}
					break;
			}
		}

		void SetGraphicRendition(List<int> args)
		{
			for (int i = 0; i < args.Count; i++)
			{
				// Empty fields (-1) count as 0, so a bare ESC [m resets the pen to Cell.Blank.
				int a = Math.Max(args[i], 0);
				if (a == 0)
					_Pen = Cell.Blank;
				else if (a == 1)
					_Pen.Attributes |= CellAttributes.Bold;
				else if (a == 4)
					_Pen.Attributes |= CellAttributes.Underline;
				else if (a == 7)
					_Pen.Attributes |= CellAttributes.Inverse;
				else if (a == 22)
					_Pen.Attributes &= ~CellAttributes.Bold;
				else if (a == 24)
					_Pen.Attributes &= ~CellAttributes.Underline;
				else if (a == 27)
					_Pen.Attributes &= ~CellAttributes.Inverse;
				else if (a >= 30 && a <= 37)
					SetForeground(a - 30);
				else if (a >= 90 && a <= 97)
					SetForeground(a - 90 + 8);
				else if (a == 39)
					_Pen.Attributes |= CellAttributes.DefaultForeground;
				else if (a >= 40 && a <= 47)
					SetBackground(a - 40);
				else if (a >= 100 && a <= 107)
					SetBackground(a - 100 + 8);
				else if (a == 49)
					_Pen.Attributes |= CellAttributes.DefaultBackground;
				else if ((a == 38 || a == 48) && i + 1 < args.Count)
				{
					// 256-color (5;n) and true-color (2;r;g;b) values map to the nearest of the 16
					// palette colors.
					int color = -1;
					// The index after 38 or 48 is advanced past the consumed values, so they are
					// not read again as separate SGR codes. An incomplete form consumes nothing
					// more.
					if (args[i + 1] == 5 && i + 2 < args.Count)
					{
						color = Map256(Math.Max(args[i + 2], 0));
						i += 2;
					}
					else if (args[i + 1] == 2 && i + 4 < args.Count)
					{
						color = MapRgb(args[i + 2], args[i + 3], args[i + 4]);
						i += 4;
					}
					if (color >= 0)
					{
						if (a == 38)
							SetForeground(color);
						else
							SetBackground(color);
					}
				}
			}
		}

		void SetForeground(int color)
		{
			_Pen.Foreground = (byte)color;
			_Pen.Attributes &= ~CellAttributes.DefaultForeground;
		}

		void SetBackground(int color)
		{
			_Pen.Background = (byte)color;
			_Pen.Attributes &= ~CellAttributes.DefaultBackground;
		}

		static int Map256(int n)
		{
			if (n < 16)
				return n;
			// The grayscale ramp 232..255 maps to black below 238, bright black below 244, white
			// below 250 and bright white above.
			if (n >= 232)
				return n < 244 ? (n < 238 ? 0 : 8) : (n < 250 ? 7 : 15);
			n -= 16;
			// The 6x6x6 cube gives 0..255 per channel in steps of 51. For example 196 becomes 180,
			// so r = 5*51 = 255 and g = b = 0, which MapRgb turns into 9.
			return MapRgb(n / 36 * 51, n / 6 % 6 * 51, n % 6 * 51);
		}

		static int MapRgb(int r, int g, int b)
		{
			// Each channel above 127 sets a bit, red 1, green 2 and blue 4. A maximum channel
			// above 191 adds 8 for the bright half, so (128,128,0) gives 3 and (255,0,0) gives 9.
			int index = (r > 127 ? 1 : 0) | (g > 127 ? 2 : 0) | (b > 127 ? 4 : 0);
			bool bright = Math.Max(r, Math.Max(g, b)) > 191;
			return index + (bright ? 8 : 0);
		}
	}
}
