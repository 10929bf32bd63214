/*
 * Edits a remote file in a RichTextBox with a painted line-number panel beside it. The constructor
 * shows a read-only placeholder and starts a thread that reads the file over SFTP and hands the
 * text to the UI thread once the control has a handle; until then _Loading keeps text changes from
 * counting as edits and holds back the read-only setting. Save uploads the text to a temporary
 * file, copies it over the target with cat, and then tries to delete the temporary file. Buffer
 * points are mapped to and from the box's character indexes for selection and search.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ManagedLibSSH2.Settings;
using SmarTTY.GUI.Backend;

namespace ManagedLibSSH2.Terminal.Editors
{
	/// <summary>
	/// Edits a file of the remote machine: the text is read over SFTP in the background, shown
	/// with line numbers, and saved back through a temporary file whose contents replace the
	/// file's own (so its owner and permissions stay).
	/// </summary>
	public class Editor : EditorControl
	{
		public delegate void UnsavedChangesHandler(Editor editor, bool hasUnsavedChanges);

		public readonly string FilePath;
		readonly SessionWrapper _Session;
		readonly GlobalSettings _Settings;
		readonly Action<Exception> _ErrorHandler;
		readonly RichTextBox _Text = new RichTextBox { Multiline = true, ScrollBars = RichTextBoxScrollBars.Both, WordWrap = false, AcceptsTab = true, DetectUrls = false, BorderStyle = BorderStyle.None, Dock = DockStyle.Fill };
		readonly Panel _LineNumbers = new Panel { Dock = DockStyle.Left, Width = 48 };
		/// <summary>
		/// _Loading stays true until the loaded text is in the box; _IsModified changes only
		/// through SetModified, which raises UnsavedChangesIndicatorChanged.
		/// </summary>
		bool _Loading = true, _IsModified;
		int _TabSize = 4;

		public Brush LineNumberBackgroundBrush = Brushes.WhiteSmoke, LineNumberForegroundBrush = Brushes.Gray;
		public event UnsavedChangesHandler UnsavedChangesIndicatorChanged;
		public event EventHandler CloseRequested;

		public Editor(SessionWrapper session, string filePath, GlobalSettings settings, BufferPoint initialLocation, Action<Exception> errorHandler)
		{
			_Session = session;
			FilePath = UnixPath.NormalizePath(filePath);
			_Settings = settings;
			_ErrorHandler = errorHandler;
			_Text.ReadOnly = true;
			_Text.Text = "Loading " + FilePath + "...";
			Controls.Add(_Text);
			Controls.Add(_LineNumbers);
			_LineNumbers.Paint += LineNumbers_Paint;
			_Text.TextChanged += (s, e) =>
			{
				if (!_Loading)
					SetModified(true);
				_LineNumbers.Invalidate();
			};
			// The same event args are passed on, so EditorControl's Ctrl+Tab handling also
			// suppresses the key in the inner box.
			_Text.KeyDown += (s, e) => OnKeyDown(e);
			_Text.KeyUp += (s, e) => OnKeyUp(e);
			_Text.MouseMove += (s, e) => OnMouseMove(e);
			_Text.VScroll += (s, e) => _LineNumbers.Invalidate();
			_Text.MouseWheel += (s, e) => _LineNumbers.Invalidate();
			// Load waits for the window handle itself, so the thread can start before the control
			// is shown.
			new Thread(() => Load(initialLocation)) { IsBackground = true, Name = "Loading " + FilePath }.Start();
		}

		void Load(BufferPoint initialLocation)
		{
			try
			{
				string text;
				using (var stream = _Session.Session.Connection.OpenSFTPStream(FilePath))
				using (var reader = new StreamReader(stream, new UTF8Encoding(false)))
					text = reader.ReadToEnd();
				BeginInvokeWhenReady(() =>
				{
					// Set while _Loading is still true, so the TextChanged handler does not mark
					// the file modified.
					_Text.Text = text.Replace("\r\n", "\n");
					ApplyTabSize();
					// Applies the IsReadOnly value that the setter held back while loading.
					_Text.ReadOnly = IsReadOnly;
					_Loading = false;
					ShowLocation(initialLocation, SearchLocationFlags.ZeroBasedIndex);
				});
			}
			catch (Exception ex)
			{
				BeginInvokeWhenReady(() =>
				{
					_Text.Text = "";
					_ErrorHandler?.Invoke(ex);
					CloseRequested?.Invoke(this, EventArgs.Empty);
				});
			}
		}

		/// <summary>
		/// Runs on the loader thread: BeginInvoke needs a window handle, so this polls every 50 ms
		/// until one exists and drops the action if the control is disposed first.
		/// </summary>
		void BeginInvokeWhenReady(Action action)
		{
			while (!IsHandleCreated && !IsDisposed)
				Thread.Sleep(50);
			if (!IsDisposed)
				BeginInvoke(action);
		}

		public bool IsModified => _IsModified;

		void SetModified(bool value)
		{
			if (_IsModified == value)
				return;
			_IsModified = value;
			UnsavedChangesIndicatorChanged?.Invoke(this, value);
		}

		public bool SingleLineMode
		{
			get => !_Text.Multiline;
			set => _Text.Multiline = !value;
		}

		public int TabSize
		{
			get => _TabSize;
			set
			{
				_TabSize = Math.Max(value, 1);
				ApplyTabSize();
			}
		}

		/// <summary>
		/// Tab stops every TabSize characters of the current font.
		/// </summary>
		void ApplyTabSize()
		{
			// Width of TabSize spaces, e.g. TabSize 4 measures four spaces; the 32 stops sit at 1,
			// 2, ... 32 times that width.
			int width = TextRenderer.MeasureText(new string(' ', _TabSize), _Text.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;
			var stops = new int[32];
			for (int i = 0; i < stops.Length; i++)
				stops[i] = width * (i + 1);
			// SelectionTabs applies to the selected text, so everything is selected for the change
			// and the user's selection is put back.
			int start = _Text.SelectionStart, length = _Text.SelectionLength;
			_Text.SelectAll();
			_Text.SelectionTabs = stops;
			_Text.Select(start, length);
		}

		public bool HideLineNumbers
		{
			get => !_LineNumbers.Visible;
			set => _LineNumbers.Visible = !value;
		}

		public override Color BackColor { get => base.BackColor; set { base.BackColor = value; _Text.BackColor = value; } }
		public override Color ForeColor { get => base.ForeColor; set { base.ForeColor = value; _Text.ForeColor = value; } }
		public override Font Font { get => base.Font; set { base.Font = value; _Text.Font = value; } }

		public override bool IsReadOnly
		{
			get => base.IsReadOnly;
			set
			{
				base.IsReadOnly = value;
				// While loading, the box stays read-only; Load applies the value when the text
				// arrives.
				if (!_Loading)
					_Text.ReadOnly = value;
			}
		}

		void LineNumbers_Paint(object sender, PaintEventArgs e)
		{
			e.Graphics.FillRectangle(LineNumberBackgroundBrush, _LineNumbers.ClientRectangle);
			if (_Loading)
				return;
			// The first visible line comes from the character at the box's top-left corner; each
			// later number is drawn one font height lower, counting from 1.
			int first = _Text.GetLineFromCharIndex(_Text.GetCharIndexFromPosition(new Point(1, 1)));
			int lineHeight = Math.Max(_Text.Font.Height, 1);
			int count = _Text.Lines.Length;
			for (int line = first, y = 1; line < count && y < _LineNumbers.Height; line++, y += lineHeight)
				e.Graphics.DrawString((line + 1).ToString(), _Text.Font, LineNumberForegroundBrush, 2, y);
		}

		/// <summary>
		/// Puts the caret at the line and column (counted from 1 unless ZeroBasedIndex is given).
		/// </summary>
		public void ShowLocation(BufferPoint location, SearchLocationFlags flags)
		{
			int delta = (flags & SearchLocationFlags.ZeroBasedIndex) != 0 ? 0 : 1;
			int line = Math.Max(location.Line - delta, 0), column = Math.Max(location.Column - delta, 0);
			if (line >= LineCount)
				line = Math.Max(LineCount - 1, 0);
			int index = _Text.GetFirstCharIndexFromLine(line);
			if (index < 0)
				return;
			_Text.Select(index + Math.Min(column, GetLineText(line).Length), 0);
			_Text.ScrollToCaret();
			_LineNumbers.Invalidate();
		}

		/// <summary>
		/// Writes the text (with LF line endings) to a temporary file on the machine and copies it
		/// over the file; false (after reporting the error) when that fails.
		/// </summary>
		public bool Save()
		{
			// A GUID-named file in the configured temporary directory (or /tmp) with trailing
			// slashes trimmed, e.g. /tmp/<guid>.txt.
			string temp = (_Settings?.Editor?.TemporaryDirectory ?? "/tmp").TrimEnd('/') + "/" + Guid.NewGuid().ToString() + ".txt";
			var session = _Session.Session;
			try
			{
				byte[] data = new UTF8Encoding(false).GetBytes(_Text.Text.Replace("\r\n", "\n"));
				using (var stream = session.Connection.CreateFileTransferStream(temp, data.Length, default(DateTime), null))
					stream.Write(data, 0, data.Length);
				// cat rewrites the target's contents instead of replacing the file; with
				// requireSuccess a nonzero exit code returns null, which is turned into an error.
				if (session.RunCommandAndGetOutput(string.Format("cat {0} > {1}", SSHSession.QuoteArgument(temp), SSHSession.QuoteArgument(FilePath)), true, null) == null)
					throw new Exception("Failed to overwrite " + FilePath);
				SetModified(false);
				return true;
			}
			catch (Exception ex)
			{
				_ErrorHandler?.Invoke(ex);
				return false;
			}
			finally
			{
				try
				{
					// Runs whether or not the save worked; a failure to delete is ignored.
					session.RunCommandAndGetOutput("rm -f " + SSHSession.QuoteArgument(temp), false, null);
				}
				catch
				{
				}
			}
		}

		public override int LineCount => _Text.Lines.Length;
		public override string GetLineText(int line) => line < _Text.Lines.Length ? _Text.Lines[line] : "";

		BufferPoint PointOfIndex(int index)
		{
			int line = _Text.GetLineFromCharIndex(index);
			return new BufferPoint(line, index - _Text.GetFirstCharIndexFromLine(line));
		}

		/// <summary>
		/// The line is clamped to the last line; the column is added as given.
		/// </summary>
		int IndexOfPoint(BufferPoint pt) => _Text.GetFirstCharIndexFromLine(Math.Min(pt.Line, Math.Max(LineCount - 1, 0))) + pt.Column;

		public override BufferPoint CaretPositionOrNone => PointOfIndex(_Text.SelectionStart + _Text.SelectionLength);
		public override BufferPoint SelectionStart => PointOfIndex(_Text.SelectionStart);
		public override BufferPoint SelectionEnd => PointOfIndex(_Text.SelectionStart + _Text.SelectionLength);

		public override void SetSelection(BufferPoint start, BufferPoint end)
		{
			int startIndex = IndexOfPoint(start), endIndex = IndexOfPoint(end);
			// Reversed points are ordered first: indexes 20 and 12 select from 12 with length 8.
			_Text.Select(Math.Min(startIndex, endIndex), Math.Abs(endIndex - startIndex));
		}

		/// <summary>
		/// Scrolls to the caret rather than to the line; FindString calls SetSelection just before,
		/// so the view follows the match.
		/// </summary>
		public override void ScrollToLine(int line) => _Text.ScrollToCaret();

		public override void Copy(bool plainText) => _Text.Copy();
		public override void Cut() => _Text.Cut();

		protected override void InsertText(string text, TerminalInputType type)
		{
			// Replaces the selection; the TextChanged handler then marks the file modified.
			_Text.SelectedText = text;
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus(e);
			_Text.Focus();
		}
	}
}
