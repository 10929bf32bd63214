using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using ManagedLibSSH2;
using ManagedLibSSH2.Terminal;
using SmarTTY.GUI.Backend;

namespace VisualTTY
{
	/// <summary>
	/// The smart terminal: a shell of its own on the session (started in a given directory) with
	/// a suggestion popup for the entries of the current directory (Ctrl+Space, or a typed '/')
	/// and for the shell history (Ctrl+R), and Ctrl+double-click to open a file:line:column in
	/// the editor.
	/// </summary>
	public class VirtualTerminalControl : TerminalEmulatorControl
	{
		public class FileOpenRequestedEventArgs : EventArgs
		{
			public string FileName;
			public int? Line, Column;
		}

		readonly SessionWrapper _Session;
		readonly SSHChannel _Channel;
		string _CachedHomeDir;
		IClosablePopup _Popup;
		int _PopupStartColumn;
		bool _Closed;

		public event EventHandler CloseRequested;
		public event EventHandler<VirtualTerminalPopupRequestedEventArgs> VirtualTerminalPopupRequested;
		public event EventHandler<FileOpenRequestedEventArgs> FileOpenRequested;

		public VirtualTerminalControl(SessionWrapper session, string initialDir)
		{
			_Session = session;
			string command = string.IsNullOrEmpty(initialDir) ? null : "cd " + SSHSession.QuoteArgument(initialDir);
			_Channel = session.Session.StartShell(command, "xterm", TerminalMode.Raw);
			var decoder = new TerminalTextDecoder();
			_Channel.SetDataHandler((ch, data, offset, count, err) =>
			{
				AppendText(decoder.Decode(data, offset, count));
				ProcessData(data, offset, count);
			});
			_Channel.SetExitHandler(ch =>
			{
				if (!_Closed && IsHandleCreated)
					BeginInvoke(new Action(() => CloseRequested?.Invoke(this, EventArgs.Empty)));
			});
			HandleTerminalInput = (s, input, type) => _Channel.Stream.Write(input, 0, input.Length);
			TerminalSizeChanged = (s, columns, lines, worker) =>
			{
				Action change = () => _Channel.SendWindowChange(columns, lines, 0, 0);
				if (worker != null)
					worker.Invoke(change);
				else
					change();
			};
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			var (lines, columns) = TerminalModel.GetScreenSize();
			_Channel.SendWindowChange(columns, lines, 0, 0);
			_Channel.SetActive(true);
		}

		public SessionWrapper Session => _Session;

		public bool IsSuggestionPopupActive => _Popup?.IsOpen == true;

		/// <summary>
		/// The directory the shell's prompt shows, or null.
		/// </summary>
		public string TryGetCurrentDir() => TerminalDirectoryHelper.TryExtractCurrentDir(this, _Session.Session, ref _CachedHomeDir);

		/// <summary>
		/// The cursor is drawn as a frame while the terminal has no focus.
		/// </summary>
		public void DisableCursorBlinkIfInactive()
		{
			if (!Focused)
				Invalidate();
		}

		/// <summary>
		/// Types the command into the shell if it waits at its prompt; false if it does not.
		/// </summary>
		public bool ProcessBufferTypedCommand(string command)
		{
			if (IsReadOnly || TryGetCurrentDir() == null)
				return false;
			SendInput(command + "\r");
			Focus();
			return true;
		}

		/// <summary>
		/// Handles a key as if it was pressed in the terminal.
		/// </summary>
		public void PushKeyAndHandlers(KeyEventArgs e) => OnKeyDown(e);

		/// <summary>
		/// Alt+1 to Alt+9 pick that entry of an open suggestion popup; other keys are left to the
		/// window.
		/// </summary>
		public bool ProcessHotKey(char ch)
		{
			if (!IsSuggestionPopupActive || ch < '1' || ch > '9')
				return false;
			for (int i = '1'; i < ch; i++)
				_Popup.TryHandleKeyEvent(new KeyEventArgs(Keys.Down));
			return _Popup.TryHandleKeyEvent(new KeyEventArgs(Keys.Enter));
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (IsSuggestionPopupActive)
			{
				if (e.KeyCode == Keys.Escape)
				{
					_Popup.Close();
					e.Handled = e.SuppressKeyPress = true;
					return;
				}
				if (_Popup.TryHandleKeyEvent(e))
				{
					e.Handled = e.SuppressKeyPress = true;
					return;
				}
			}
			var triggers = _Session.VTSettings?.CompletionTriggers;
			if (e.Control && !e.Alt && e.KeyCode == Keys.Space && (triggers?.CtrlSpace ?? true))
			{
				ShowDirectoryPopup();
				e.Handled = e.SuppressKeyPress = true;
				return;
			}
			if (e.Control && !e.Alt && !e.Shift && e.KeyCode == Keys.R)
			{
				ShowPopup("History", VirtualTerminalPopupIcon.History, a => a.GetHistorySuggestions());
				e.Handled = e.SuppressKeyPress = true;
				return;
			}
			base.OnKeyDown(e);
			if (IsSuggestionPopupActive && (e.KeyCode == Keys.Back || e.KeyCode == Keys.Left || e.KeyCode == Keys.Right))
				UpdatePopupFilter(e.KeyCode == Keys.Back ? -1 : 0);
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);
			if (IsSuggestionPopupActive)
			{
				if (e.KeyChar == ' ')
					_Popup.Close();
				else
					UpdatePopupFilter(1);
			}
			else if (e.KeyChar == '/' && (_Session.VTSettings?.CompletionTriggers?.Slash ?? false))
				ShowDirectoryPopup();
		}

		/// <summary>
		/// The typed word after the popup's start is its filter; the cursor moves only once the
		/// shell echoes the key, so the expected change is passed in.
		/// </summary>
		void UpdatePopupFilter(int expectedCursorMove)
		{
			int column = TerminalModel.CursorColumn + expectedCursorMove;
			if (column < _PopupStartColumn)
			{
				_Popup.Close();
				return;
			}
			string line = TerminalModel.GetLineText(TerminalModel.CursorLine).PadRight(column);
			string word = line.Substring(_PopupStartColumn, column - _PopupStartColumn);
			if (expectedCursorMove > 0 && ModifierKeys == Keys.None)
				word = word.Substring(0, Math.Max(word.Length - 1, 0));
			_Popup.SetFilter(word);
		}

		/// <summary>
		/// Suggests the entries of the directory that the word before the cursor names (relative
		/// to the prompt's directory).
		/// </summary>
		void ShowDirectoryPopup()
		{
			string currentDir = TryGetCurrentDir();
			if (currentDir == null)
				return;
			string line = TerminalModel.GetLineText(TerminalModel.CursorLine).PadRight(TerminalModel.CursorColumn);
			string before = line.Substring(0, TerminalModel.CursorColumn);
			int wordStart = before.LastIndexOf(' ') + 1;
			string word = before.Substring(wordStart);
			int slash = word.LastIndexOf('/');
			string dir = slash == -1 ? currentDir : UnixPath.Combine(currentDir, word.Substring(0, slash + 1));
			if (dir.StartsWith("~") && _CachedHomeDir != null)
				dir = _CachedHomeDir + dir.Substring(1);
			string filter = slash == -1 ? word : word.Substring(slash + 1);
			int start = TerminalModel.CursorColumn - filter.Length;
			ShowPopup(UnixPath.NormalizePath(dir), VirtualTerminalPopupIcon.None, a => a.GetDirectorySuggestions(UnixPath.NormalizePath(dir)), start);
			_Popup?.SetFilter(filter);
		}

		void ShowPopup(string title, VirtualTerminalPopupIcon icon, Func<CommandAnalyzer, SuggestionPopupEntry[]> query, int startColumn = -1)
		{
			var pt = PointToScreen(new System.Drawing.Point(TerminalModel.CursorColumn * CharWidth, (TerminalModel.CursorLine - TerminalModel.HistoryLineCount) * CharHeight));
			var args = new VirtualTerminalPopupRequestedEventArgs
			{
				Title = title,
				Icon = icon,
				Hint = "Loading...",
				Point = new System.Windows.Point(pt.X, pt.Y),
				PointBottomOffset = CharHeight,
			};
			VirtualTerminalPopupRequested?.Invoke(this, args);
			_Popup = args.PopupController;
			if (_Popup == null)
				return;
			_PopupStartColumn = startColumn >= 0 ? startColumn : TerminalModel.CursorColumn;
			var popup = _Popup;
			popup.ItemSelected += (entry, key) => InsertSuggestion(entry);
			var analyzer = _Session.ProvideAnalyzer();
			ThreadPool.QueueUserWorkItem(_ =>
			{
				try
				{
					var items = query(analyzer);
					BeginInvoke(new Action(() => popup.SetItemList(items)));
				}
				catch (Exception ex)
				{
					BeginInvoke(new Action(() => popup.DisplayException(ex)));
				}
			});
		}

		/// <summary>
		/// Types the rest of the chosen suggestion after what was typed since the popup opened.
		/// </summary>
		void InsertSuggestion(SuggestionPopupEntry entry)
		{
			if (entry == null)
				return;
			int typed = Math.Max(TerminalModel.CursorColumn - _PopupStartColumn, 0);
			string text = entry.FirstLine;
			SendInput(typed <= text.Length ? text.Substring(typed) : "");
			Focus();
		}

		static readonly Regex FileLocation = new Regex(@"^([^:]+)(?::(\d+))?(?::(\d+))?:?$");

		/// <summary>
		/// Ctrl+double-click on "file[:line[:column]]" asks for the file in an editor (relative
		/// names are taken from the prompt's directory).
		/// </summary>
		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			if ((ModifierKeys & Keys.Control) == 0)
				return;
			string word = SelectedText.Trim();
			var m = FileLocation.Match(word);
			if (!m.Success)
				return;
			string file = m.Groups[1].Value;
			if (!file.StartsWith("/"))
			{
				string dir = TryGetCurrentDir();
				if (dir == null)
					return;
				file = UnixPath.Combine(dir, file);
			}
			FileOpenRequested?.Invoke(this, new FileOpenRequestedEventArgs
			{
				FileName = UnixPath.NormalizePath(file),
				Line = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) - 1 : (int?)null,
				Column = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) - 1 : (int?)null,
			});
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				_Closed = true;
				_Channel.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
