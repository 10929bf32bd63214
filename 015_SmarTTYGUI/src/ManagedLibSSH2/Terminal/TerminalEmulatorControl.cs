/*
 * Shows a TerminalModel on screen and turns the user's actions into bytes for the remote side.
 * Text from the remote side goes into AppendText from any thread and is buffered. It is then
 * parsed on the UI thread by FlushPendingText, either at once or on a 50 ms timer for large
 * blocks, after which the control repaints. Keys, pastes and the model's replies all pass through
 * SendInput to HandleTerminalInput. A resize recomputes the grid from the measured character size,
 * resizes the model and reports the new size through ReportSize, which can hold the report back
 * while SuppressAtypicalEvents is set. _TopLine picks which model lines are drawn, and
 * _FollowOutput keeps it pinned to the live screen.
 */
using System;
using System.Drawing;
using System.IO;
using System.Media;
using System.Text;
using System.Windows.Forms;
using DravidorWindowsIntegration;
using ManagedLibSSH2.Settings;
using ZalmeZa.Terminal;

namespace ManagedLibSSH2.Terminal
{
	/// <summary>
	/// A terminal window: shows the screen and history of its <see cref="TerminalModel"/>, turns
	/// keys into the bytes an xterm sends (handed to HandleTerminalInput) and reports its size in
	/// characters through TerminalSizeChanged.
	/// </summary>
	public class TerminalEmulatorControl : EditorControl
	{
		public delegate void TerminalInputHandler(object sender, byte[] input, TerminalInputType type);
		public delegate void TerminalSizeChangedHandler(TerminalEmulatorControl sender, int newWidth, int newHeight, Worker worker);

		public readonly TerminalModel TerminalModel = new TerminalModel();
		/// <summary>
		/// Called by SendInput with keys, pasted text and the model's replies; it gets nothing
		/// while IsReadOnly is set or the data is empty.
		/// </summary>
		public TerminalInputHandler HandleTerminalInput;
		public TerminalSizeChangedHandler TerminalSizeChanged;
		/// <summary>
		/// Passed unchanged to TerminalSizeChanged with each size report.
		/// </summary>
		public Worker Worker;
		public GlobalSettings Settings;
		public BeepMode BeepMode;
		public string BeepFileName;
		public bool CopyOnSelection;
		/// <summary>
		/// Both scroll bar properties tolerate a missing bar: they read false and ignore writes.
		/// </summary>
		public bool VerticalScrollBarVisible { get => VerticalBar?.Visible ?? false; set { if (VerticalBar != null) VerticalBar.Visible = value; } }
		public bool HorizontalScrollBarVisible { get => HorizontalBar?.Visible ?? false; set { if (HorizontalBar != null) HorizontalBar.Visible = value; } }

		TerminalColors _ColorPalette = TerminalColors.PuTTY;
		/// <summary>
		/// A placeholder cell size used until AdjustCanvasSizeAndStartBackgroundHitUpdates measures
		/// the font.
		/// </summary>
		Size _CharSize = new Size(8, 16);
		/// <summary>
		/// Index of the first drawn line in the model's line numbering, where history comes first.
		/// The value HistoryLineCount shows the live screen, and SetTopLine never goes past it.
		/// </summary>
		int _TopLine;
		/// <summary>
		/// While true, each flush of new text moves _TopLine back to the live screen. It turns
		/// false when SetTopLine leaves the view scrolled back.
		/// </summary>
		bool _FollowOutput = true;
		BufferPoint _SelectionStart = BufferPoint.None, _SelectionEnd = BufferPoint.None;
		bool _Selecting;
		bool _IsActive;
		/// <summary>
		/// _SizeChangePending records a size report that was held back while events were
		/// suppressed, so the setter below can send it later.
		/// </summary>
		bool _SuppressAtypicalEvents, _SizeChangePending;
		FileStream _Log;
		string _LogFileName;
		/// <summary>
		/// Filled by AppendText on any thread and drained by FlushPendingText; every access holds
		/// its lock.
		/// </summary>
		readonly StringBuilder _PendingText = new StringBuilder();
		readonly Timer _RepaintTimer = new Timer { Interval = 50 };

		public TerminalEmulatorControl()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
			BackColor = Color.Black;
			ForeColor = Color.LightGray;
			Font = new Font(FontFamily.GenericMonospace, 10);
			Cursor = Cursors.IBeam;
			// Status and attribute replies from the model go through the same path as keystrokes,
			// so they are also dropped while IsReadOnly is set.
			TerminalModel.Reply += s => SendInput(Encoding.UTF8.GetBytes(s), TerminalInputType.Keyboard);
			TerminalModel.Bell += (s, e) => RingBell();
			_RepaintTimer.Tick += (s, e) => FlushPendingText();
		}

		protected int CharWidth => _CharSize.Width;
		protected int CharHeight => _CharSize.Height;

		public TerminalColors ColorPalette
		{
			get => _ColorPalette;
			set
			{
				// Null falls back to the PuTTY palette, so PaletteColor always has a palette to
				// read.
				_ColorPalette = value ?? TerminalColors.PuTTY;
				Invalidate();
			}
		}

		public bool IsActive
		{
			get => _IsActive;
			set
			{
				_IsActive = value;
				Invalidate();
			}
		}

		/// <summary>
		/// While set, size changes are not reported (the window is being dragged); the last one is
		/// reported when it is cleared.
		/// </summary>
		public bool SuppressAtypicalEvents
		{
			get => _SuppressAtypicalEvents;
			set
			{
				_SuppressAtypicalEvents = value;
				if (!value && _SizeChangePending)
					ReportSize();
			}
		}

		/// <summary>
		/// The raw bytes received are appended to this file while it is set.
		/// </summary>
		public string LogFileName
		{
			get => _LogFileName;
			set
			{
				// Shares this lock with ProcessData, so a write never lands on a stream that is
				// being swapped or disposed.
				lock (this)
				{
					_Log?.Dispose();
					// FileMode.Append keeps earlier logs, and FileShare.Read lets other programs
					// read the file while it is open.
					_Log = value == null ? null : new FileStream(value, FileMode.Append, FileAccess.Write, FileShare.Read);
					_LogFileName = value;
				}
			}
		}

		/// <summary>
		/// Text received from the remote side; may be called from any thread. Blocks larger than
		/// the cutoff point are shown once they are processed, smaller ones at once.
		/// </summary>
		public void AppendText(string text)
		{
			lock (_PendingText)
				_PendingText.Append(text);
			int cutoff = TerminalModel.LargeBlockCutoffPoint;
			// Before the handle exists nothing is scheduled; the text waits in _PendingText until
			// OnHandleCreated flushes it.
			if (IsHandleCreated)
			{
				// A block longer than a positive cutoff is parsed when the timer ticks on the UI
				// thread. Smaller text is parsed as soon as the UI thread runs the posted
				// FlushPendingText. A cutoff of 0 or less always flushes at once.
				if (cutoff > 0 && text.Length > cutoff)
					BeginInvoke(new Action(() => _RepaintTimer.Start()));
				else
					BeginInvoke(new Action(FlushPendingText));
			}
		}

		/// <summary>
		/// The raw bytes of what AppendText shows, for the log file.
		/// </summary>
		public void ProcessData(byte[] data, int offset, int length)
		{
			lock (this)
				_Log?.Write(data, offset, length);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			// Measuring first makes the model's size match the window before any buffered text is
			// parsed at that size.
			AdjustCanvasSizeAndStartBackgroundHitUpdates();
			FlushPendingText();
		}

		void FlushPendingText()
		{
			// Stopping the timer first prevents a later tick from flushing again for text that
			// this call already takes.
			_RepaintTimer.Stop();
			string text;
			// The buffer is swapped out under the lock and parsed outside it, so AppendText on
			// other threads is not blocked while parsing.
			lock (_PendingText)
			{
				text = _PendingText.ToString();
				_PendingText.Clear();
			}
			if (text.Length == 0)
				return;
			TerminalModel.ProcessInput(text);
			if (_FollowOutput)
				_TopLine = TerminalModel.HistoryLineCount;
			UpdateScrollBars();
			Invalidate();
		}

		void RingBell()
		{
			// The bell is best effort: any failure to play the sound is ignored.
			try
			{
				switch (BeepMode)
				{
					case BeepMode.SystemBeep:
						SystemSounds.Beep.Play();
						break;
					case BeepMode.ConsoleBeep:
						Console.Beep();
						break;
					case BeepMode.WaveFile:
						if (BeepFileName != null)
							new SoundPlayer(BeepFileName).Play();
						break;
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Measures the font again, fits the screen to the window and reports the new size.
		/// </summary>
		public void AdjustCanvasSizeAndStartBackgroundHitUpdates()
		{
			// The width of ten M's divided by ten gives the cell width, for example 83 px gives 8.
			// Both sides are kept at 1 or more so OnResize never divides by zero.
			var size = TextRenderer.MeasureText("MMMMMMMMMM", Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
			_CharSize = new Size(Math.Max(size.Width / 10, 1), Math.Max(size.Height, 1));
			// Runs the resize path so the grid and the reported size follow the new cell size.
			OnResize(EventArgs.Empty);
			Invalidate();
		}

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			if (IsHandleCreated)
				AdjustCanvasSizeAndStartBackgroundHitUpdates();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			// For example a 645x400 client area with 8x16 cells gives 80 columns and 25 lines,
			// since the division truncates.
			int columns = Math.Max(ClientSize.Width / _CharSize.Width, 1);
			int lines = Math.Max(ClientSize.Height / _CharSize.Height, 1);
			var (oldLines, oldColumns) = TerminalModel.GetScreenSize();
			// Returning when the grid is unchanged keeps pixel-only resizes from resizing the
			// model or sending a size report.
			if (columns == oldColumns && lines == oldLines)
				return;
			TerminalModel.Resize(columns, lines);
			// Resize moves lines between history and screen, so the view jumps back to the live
			// screen.
			_TopLine = TerminalModel.HistoryLineCount;
			UpdateScrollBars();
			ReportSize();
		}

		void ReportSize()
		{
			// While suppressed, only the fact that a report is owed is kept; the size is read from
			// the model when the report is finally sent.
			if (_SuppressAtypicalEvents)
			{
				_SizeChangePending = true;
				return;
			}
			_SizeChangePending = false;
			var (lines, columns) = TerminalModel.GetScreenSize();
			// GetScreenSize returns lines first, but the handler receives columns first.
			TerminalSizeChanged?.Invoke(this, columns, lines, Worker);
		}

		public void ScrollToEnd()
		{
			_FollowOutput = true;
			_TopLine = TerminalModel.HistoryLineCount;
			UpdateScrollBars();
			Invalidate();
		}

		public override void ScrollToLine(int line)
		{
			var (lines, _) = TerminalModel.GetScreenSize();
			if (line < _TopLine || line >= _TopLine + lines)
				SetTopLine(line - lines / 2);
		}

		void SetTopLine(int top)
		{
			// Clamped to 0..HistoryLineCount. Reaching HistoryLineCount turns following back on,
			// so scrolling to the bottom resumes tracking new output.
			_TopLine = Math.Max(0, Math.Min(top, TerminalModel.HistoryLineCount));
			_FollowOutput = _TopLine == TerminalModel.HistoryLineCount;
			UpdateScrollBars();
			Invalidate();
		}

		protected override void OnScrollBarMoved(int topLine)
		{
			if (topLine != _TopLine)
				SetTopLine(topLine);
		}

		protected override void UpdateScrollBars()
		{
			if (VerticalBar == null)
				return;
			var (lines, _) = TerminalModel.GetScreenSize();
			// The bar's limits span the valid top lines, 0 up to the history length; the bar is
			// moved only when it differs from _TopLine.
			VerticalBar.Limits = new RangeInformation { AbsoluteMin = 0, AbsoluteMax = TerminalModel.HistoryLineCount, CurrentValue = lines };
			if (VerticalBar.GetActualCurrentValue() != _TopLine)
				VerticalBar.SetCurrentValue(_TopLine);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			// A standard wheel notch has Delta 120, so one notch up moves the view 3 lines back.
			SetTopLine(_TopLine - e.Delta / 40);
		}

		public override int LineCount => TerminalModel.LineCount;
		public override string GetLineText(int line) => TerminalModel.GetLineText(line);
		public override BufferPoint CaretPositionOrNone => new BufferPoint(TerminalModel.CursorLine, TerminalModel.CursorColumn);
		public override BufferPoint SelectionStart => _SelectionStart;
		public override BufferPoint SelectionEnd => _SelectionEnd;

		public override void SetSelection(BufferPoint start, BufferPoint end)
		{
			_SelectionStart = start;
			_SelectionEnd = end;
			Invalidate();
		}

		protected override void InsertText(string text, TerminalInputType type)
		{
			// "\r\n" is replaced before lone "\n", otherwise each pasted line end would become two
			// carriage returns.
			SendInput(Encoding.UTF8.GetBytes(text.Replace("\r\n", "\r").Replace('\n', '\r')), type);
		}

		protected void SendInput(byte[] data, TerminalInputType type)
		{
			if (IsReadOnly || data.Length == 0)
				return;
			// Typing while scrolled back first brings the live screen into view.
			if (!_FollowOutput)
				ScrollToEnd();
			HandleTerminalInput?.Invoke(this, data, type);
		}

		protected void SendInput(string text) => SendInput(Encoding.UTF8.GetBytes(text), TerminalInputType.Keyboard);

		BufferPoint PointFromMouse(Point pt)
		{
			// The line is clamped to existing lines. The column rounds to the nearest cell
			// boundary, for example x=13 with 8 px cells gives (13+4)/8 = 2, so a drag selects
			// whole cells.
			int line = Math.Max(0, Math.Min(_TopLine + pt.Y / _CharSize.Height, TerminalModel.LineCount - 1));
			int column = Math.Max(0, (pt.X + _CharSize.Width / 2) / _CharSize.Width);
			return new BufferPoint(line, column);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			Focus();
			if (e.Button != MouseButtons.Left)
				return;
			var pt = PointFromMouse(e.Location);
			SetSelection(pt, pt);
			_Selecting = true;
			// Capturing the mouse keeps move and up events coming when the drag leaves the
			// control.
			Capture = true;
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (_Selecting)
				SetSelection(_SelectionStart, PointFromMouse(e.Location));
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			if (!_Selecting)
				return;
			_Selecting = false;
			Capture = false;
			// Copying happens only after the button is released, so a drag copies once.
			if (CopyOnSelection && HasSelection)
				Copy(true);
		}

		/// <summary>
		/// A double click selects the word under the pointer; dots, dashes and slashes count as
		/// part of a word, so whole paths are picked.
		/// </summary>
		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			var pt = PointFromMouse(e.Location);
			var (start, end) = GetWordAt(pt);
			if (start < end)
			{
				SetSelection(new BufferPoint(pt.Line, start), new BufferPoint(pt.Line, end));
				if (CopyOnSelection)
					Copy(true);
			}
		}

		protected (int start, int end) GetWordAt(BufferPoint pt)
		{
			string text = TerminalModel.GetLineText(pt.Line);
			// A click past the end of the text is treated as a click on the last character. An
			// empty line gives -1 and returns the empty range (0, 0). The result is a half-open
			// range of columns.
			int column = Math.Min(pt.Column, text.Length - 1);
			if (column < 0 || !IsWordChar(text[column]))
				return (0, 0);
			int start = column, end = column;
			while (start > 0 && IsWordChar(text[start - 1]))
				start--;
			while (end < text.Length && IsWordChar(text[end]))
				end++;
			return (start, end);
		}

		/// <summary>
		/// Underscore, tilde and colon also count, so text like ~/a_b.c or host:path is picked as
		/// one word.
		/// </summary>
		static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' || c == '/' || c == '~' || c == ':';

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (e.Handled || e.SuppressKeyPress)
				return;
			string sequence = TranslateKey(e.KeyCode, e.Modifiers);
			if (sequence != null)
			{
				SendInput(sequence);
				// SuppressKeyPress stops OnKeyPress from sending the key a second time.
				e.Handled = e.SuppressKeyPress = true;
			}
		}

		/// <summary>
		/// The bytes an xterm sends for a key that makes no character by itself, or null.
		/// </summary>
		protected string TranslateKey(Keys key, Keys modifiers)
		{
			// Application cursor mode, set by the remote side through private mode 1, switches
			// arrows, Home and End to the ESC O forms.
			bool app = TerminalModel.ApplicationCursorKeys;
			bool ctrl = (modifiers & Keys.Control) != 0, alt = (modifiers & Keys.Alt) != 0;
			switch (key)
			{
				case Keys.Up: return app ? "\x1bOA" : "\x1b[A";
				case Keys.Down: return app ? "\x1bOB" : "\x1b[B";
				// Ctrl with Right or Left sends the modified CSI form whatever the cursor mode.
				case Keys.Right: return ctrl ? "\x1b[1;5C" : (app ? "\x1bOC" : "\x1b[C");
				case Keys.Left: return ctrl ? "\x1b[1;5D" : (app ? "\x1bOD" : "\x1b[D");
				case Keys.Home: return app ? "\x1bOH" : "\x1b[H";
				case Keys.End: return app ? "\x1bOF" : "\x1b[F";
				case Keys.Insert: return "\x1b[2~";
				case Keys.Delete: return "\x1b[3~";
				case Keys.PageUp:
					// Shift+PageUp and Shift+PageDown scroll the local view by one screen. The
					// empty string sends nothing, because SendInput drops empty data, but
					// OnKeyDown still marks the key handled.
					if ((modifiers & Keys.Shift) != 0)
					{
						SetTopLine(_TopLine - TerminalModel.GetScreenSize().lines);
						return "";
					}
					return "\x1b[5~";
				case Keys.PageDown:
					if ((modifiers & Keys.Shift) != 0)
					{
						SetTopLine(_TopLine + TerminalModel.GetScreenSize().lines);
						return "";
					}
					return "\x1b[6~";
				case Keys.F1: return "\x1bOP";
				case Keys.F2: return "\x1bOQ";
				case Keys.F3: return "\x1bOR";
				case Keys.F4: return "\x1bOS";
				case Keys.F5: return "\x1b[15~";
				case Keys.F6: return "\x1b[17~";
				case Keys.F7: return "\x1b[18~";
				case Keys.F8: return "\x1b[19~";
				case Keys.F9: return "\x1b[20~";
				case Keys.F10: return "\x1b[21~";
				case Keys.F11: return "\x1b[23~";
				case Keys.F12: return "\x1b[24~";
				case Keys.Escape: return "\x1b";
				// Backspace sends DEL, and Alt adds an ESC prefix.
				case Keys.Back: return alt ? "\x1b\x7f" : "\x7f";
				case Keys.Tab: return (modifiers & Keys.Shift) != 0 ? "\x1b[Z" : "\t";
				case Keys.Return: return "\r";
			}
			// Ctrl+letter maps to control codes 1..26, for example Ctrl+C gives 3.
			if (ctrl && !alt && key >= Keys.A && key <= Keys.Z)
				return ((char)(key - Keys.A + 1)).ToString();
			if (ctrl && !alt && key == Keys.Space)
				return "\0";
			return null;
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);
			// Characters below space are skipped here because OnKeyDown already translated their
			// keys.
			if (e.Handled || e.KeyChar < ' ')
				return;
			// Alt alone prefixes ESC. Ctrl+Alt, which Windows also reports for AltGr, sends the
			// character unchanged.
			bool alt = (ModifierKeys & Keys.Alt) != 0 && (ModifierKeys & Keys.Control) == 0;
			SendInput((alt ? "\x1b" : "") + e.KeyChar);
			e.Handled = true;
		}

		Color PaletteColor(int index)
		{
			// Indices 0..7 read the normal colors and 8..15 the bright ones, using index % 8 in
			// either case.
			var palette = index < 8 ? _ColorPalette.Normal : _ColorPalette.Bright;
			var c = palette[index % 8];
			return Color.FromArgb(c.Red, c.Green, c.Blue);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			var g = e.Graphics;
			g.Clear(BackColor);
			var (lines, columns) = TerminalModel.GetScreenSize();
			BufferPoint selStart = _SelectionStart, selEnd = _SelectionEnd;
			// A selection dragged backwards is swapped, so InSelection can test start <= point <
			// end.
			if (selEnd < selStart)
			{
				var t = selStart;
				selStart = selEnd;
				selEnd = t;
			}
			bool hasSelection = HasSelection;
			for (int row = 0; row < lines; row++)
			{
				int lineIndex = _TopLine + row;
				// Rows below the last model line are left as the cleared background.
				if (lineIndex >= TerminalModel.LineCount)
					break;
				var line = TerminalModel.GetLine(lineIndex);
				int y = row * _CharSize.Height;
				int column = 0;
				while (column < line.Length)
				{
					// Runs of cells with the same look are drawn in one call.
					var (fore, back, bold, underline) = CellLook(line[column], hasSelection && InSelection(lineIndex, column, selStart, selEnd));
					int end = column + 1;
					while (end < line.Length && CellLook(line[end], hasSelection && InSelection(lineIndex, end, selStart, selEnd)) == (fore, back, bold, underline))
						end++;
					var rc = new Rectangle(column * _CharSize.Width, y, (end - column) * _CharSize.Width, _CharSize.Height);
					// Filling is skipped when the run's background already matches the cleared
					// control background.
					if (back != BackColor)
						using (var brush = new SolidBrush(back))
							g.FillRectangle(brush, rc);
					var text = new StringBuilder(end - column);
					for (int i = column; i < end; i++)
						text.Append(line[i].Character == '\0' ? ' ' : line[i].Character);
					string s = text.ToString();
					// Runs of only whitespace need no text drawn, because their background is
					// already painted.
					if (s.Trim().Length > 0)
					{
						var style = (bold ? FontStyle.Bold : FontStyle.Regular) | (underline ? FontStyle.Underline : FontStyle.Regular);
						// A styled font is created only for bold or underlined runs and disposed
						// right after use.
						if (style == FontStyle.Regular)
							TextRenderer.DrawText(g, s, Font, rc.Location, fore, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
						else
							using (var font = new Font(Font, style))
								TextRenderer.DrawText(g, s, font, rc.Location, fore, TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
					}
					column = end;
				}
			}
			if (TerminalModel.CursorVisible)
			{
				// The cursor is drawn only when its absolute line falls inside the visible rows.
				int cursorRow = TerminalModel.CursorLine - _TopLine;
				if (cursorRow >= 0 && cursorRow < lines)
				{
					var rc = new Rectangle(TerminalModel.CursorColumn * _CharSize.Width, cursorRow * _CharSize.Height, _CharSize.Width, _CharSize.Height);
					// The cursor is fainter in read-only mode, with alpha 60 against 140.
					using (var brush = new SolidBrush(Color.FromArgb(IsReadOnly ? 60 : 140, ForeColor)))
					{
						// A filled block marks the active, focused terminal and an outline marks
						// the others. The outline is one pixel smaller so it stays inside the
						// cell.
						if (_IsActive && Focused)
							g.FillRectangle(brush, rc);
						else
							using (var pen = new Pen(brush))
								g.DrawRectangle(pen, rc.X, rc.Y, rc.Width - 1, rc.Height - 1);
					}
				}
			}
			base.OnPaint(e);
		}

		static bool InSelection(int line, int column, BufferPoint start, BufferPoint end)
		{
			var pt = new BufferPoint(line, column);
			// The end point is excluded, which matches the half-open ranges from GetWordAt.
			return pt >= start && pt < end;
		}

		(Color fore, Color back, bool bold, bool underline) CellLook(TerminalModel.Cell cell, bool selected)
		{
			var attrs = cell.Attributes;
			Color fore = (attrs & TerminalModel.CellAttributes.DefaultForeground) != 0 ? ForeColor : PaletteColor(cell.Foreground);
			Color back = (attrs & TerminalModel.CellAttributes.DefaultBackground) != 0 ? BackColor : PaletteColor(cell.Background);
			// Selection flips the Inverse attribute, so a selected inverse cell shows its normal
			// colors.
			bool inverse = ((attrs & TerminalModel.CellAttributes.Inverse) != 0) != selected;
			if (inverse)
			{
				var t = fore;
				fore = back;
				back = t;
			}
			return (fore, back, (attrs & TerminalModel.CellAttributes.Bold) != 0, (attrs & TerminalModel.CellAttributes.Underline) != 0);
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			// Focus changes switch the cursor between block and outline, so the control repaints.
			Invalidate();
		}

		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus(e);
			Invalidate();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_RepaintTimer.Dispose();
				// Setting the property to null closes the log through its setter, under the same
				// lock as the writes.
				LogFileName = null;
			}
			base.Dispose(disposing);
		}
	}
}
