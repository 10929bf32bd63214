using System;
using System.Text;
using System.Windows.Forms;

namespace ManagedLibSSH2.Terminal
{
	/// <summary>
	/// The common part of the terminal and the text editor: a view of text lines with a caret and a
	/// selection, clipboard commands, search and outside scrollbars.
	/// </summary>
	public abstract class EditorControl : Control
	{
		public enum DoubleBufferSelection
		{
			/// <summary>
			/// A match found by a search becomes the selection.
			/// </summary>
			Regular,
			/// <summary>
			/// The selection is left as it is.
			/// </summary>
			None,
		}

		[Flags]
		public enum SearchLocationFlags
		{
			None = 0,
			/// <summary>
			/// The line and column of a location count from 0, not from 1.
			/// </summary>
			ZeroBasedIndex = 1,
		}

		public delegate void CtrlTabHandler(EditorControl sender, bool shift);

		/// <summary>
		/// Ctrl+Tab (with Shift: backwards) goes to the owner instead of the text.
		/// </summary>
		public CtrlTabHandler CtrlTabPressed;

		protected IBufferBoundWinFormsControl VerticalBar, HorizontalBar;
		bool _IsReadOnly;

		protected EditorControl()
		{
			SetStyle(ControlStyles.Selectable, true);
		}

		public virtual bool IsReadOnly
		{
			get => _IsReadOnly;
			set
			{
				_IsReadOnly = value;
				Invalidate();
			}
		}

		public abstract int LineCount { get; }
		public abstract string GetLineText(int line);

		public abstract BufferPoint CaretPositionOrNone { get; }
		public abstract BufferPoint SelectionStart { get; }
		public abstract BufferPoint SelectionEnd { get; }
		public abstract void SetSelection(BufferPoint start, BufferPoint end);

		/// <summary>
		/// Brings the line into view.
		/// </summary>
		public abstract void ScrollToLine(int line);

		protected abstract void InsertText(string text, TerminalInputType type);

		public bool HasSelection => SelectionStart.IsValid && SelectionEnd.IsValid && SelectionStart != SelectionEnd;

		public string GetText(BufferPoint start, BufferPoint end)
		{
			if (end < start)
			{
				var t = start;
				start = end;
				end = t;
			}
			var sb = new StringBuilder();
			for (int line = start.Line; line <= end.Line && line < LineCount; line++)
			{
				string text = GetLineText(line);
				int from = line == start.Line ? Math.Min(start.Column, text.Length) : 0;
				int to = line == end.Line ? Math.Min(end.Column, text.Length) : text.Length;
				sb.Append(text, from, Math.Max(to - from, 0));
				if (line != end.Line)
					sb.Append("\r\n");
			}
			return sb.ToString();
		}

		public string SelectedText => HasSelection ? GetText(SelectionStart, SelectionEnd) : "";

		/// <summary>
		/// Puts the selection on the clipboard (always as plain text); with nothing selected the
		/// clipboard is left unchanged.
		/// </summary>
		public virtual void Copy(bool plainText)
		{
			string text = SelectedText;
			if (text.Length > 0)
				Clipboard.SetText(text);
		}

		public virtual void Cut()
		{
			Copy(true);
		}

		public void Paste()
		{
			if (IsReadOnly || !Clipboard.ContainsText())
				return;
			InsertText(Clipboard.GetText(), TerminalInputType.Paste);
		}

		public void CopyAll()
		{
			int last = LineCount - 1;
			if (last < 0)
				return;
			string text = GetText(new BufferPoint(0, 0), new BufferPoint(last, GetLineText(last).Length));
			if (text.Length > 0)
				Clipboard.SetText(text);
		}

		/// <summary>
		/// Looks for the text from the start point on (or back from it), wrapping around the end of
		/// the buffer when asked; returns where the match begins, or BufferPoint.None.
		/// </summary>
		public BufferPoint FindString(BufferPoint start, string text, bool up, bool ignoreCase, bool wrapAround, DoubleBufferSelection selection)
		{
			if (string.IsNullOrEmpty(text) || LineCount == 0)
				return BufferPoint.None;
			var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			int count = LineCount;
			int line = Math.Min(Math.Max(start.Line, 0), count - 1);
			for (int n = 0; n <= count; n++)
			{
				string lineText = GetLineText(line);
				int found;
				if (up)
				{
					int from = n == 0 ? Math.Min(start.Column, lineText.Length) - 1 : lineText.Length - 1;
					found = from < 0 ? -1 : lineText.LastIndexOf(text, from, comparison);
					if (found != -1 && n == 0 && found + text.Length > start.Column)
						found = from - 1 < 0 ? -1 : lineText.LastIndexOf(text, from - 1, comparison);
				}
				else
				{
					int from = n == 0 ? Math.Min(start.Column, lineText.Length) : 0;
					found = lineText.IndexOf(text, from, comparison);
				}
				if (found != -1)
				{
					var match = new BufferPoint(line, found);
					if (selection == DoubleBufferSelection.Regular)
					{
						SetSelection(match, new BufferPoint(line, found + text.Length));
						ScrollToLine(line);
					}
					return match;
				}
				line += up ? -1 : 1;
				if (line < 0 || line >= count)
				{
					if (!wrapAround)
						break;
					line = up ? count - 1 : 0;
				}
			}
			return BufferPoint.None;
		}

		/// <summary>
		/// Binds the outside scrollbars (objects that implement IBufferBoundWinFormsControl; others
		/// are ignored) and fills them in.
		/// </summary>
		public void SignalRefreshStatus(object verticalScrollBar, object horizontalScrollBar)
		{
			VerticalBar?.RemoveValueChangedHandler(VerticalBar_ValueChanged);
			VerticalBar = verticalScrollBar as IBufferBoundWinFormsControl;
			HorizontalBar = horizontalScrollBar as IBufferBoundWinFormsControl;
			VerticalBar?.AddValueChangedHandler(VerticalBar_ValueChanged);
			UpdateScrollBars();
		}

		void VerticalBar_ValueChanged(object sender, EventArgs e)
		{
			OnScrollBarMoved(VerticalBar.GetActualCurrentValue());
		}

		protected virtual void OnScrollBarMoved(int topLine)
		{
		}

		protected virtual void UpdateScrollBars()
		{
		}

		protected override bool IsInputKey(Keys keyData) => true;

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Tab && e.Control)
			{
				CtrlTabPressed?.Invoke(this, e.Shift);
				e.Handled = e.SuppressKeyPress = true;
				return;
			}
			base.OnKeyDown(e);
		}
	}
}
