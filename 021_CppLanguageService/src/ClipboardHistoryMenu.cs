/*
 * Keeps a clipboard history ordered by last use, where each entry holds the copied text and, when
 * available, the full OLE clipboard object. RecordClipboard feeds the list while the owner's
 * settings enable tracking. AddClipboardEntry moves repeats to the end and trims the oldest
 * entries to the configured size. ShowHistoryMenu builds a themed popup of the newest entries plus
 * a search item. A pick restores that entry to the clipboard, makes it newest again and runs the
 * paste callback stored on the popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZalmeZa;
using ZalmeZa.Internals;
using ZalmeZa.Forms;
using System.Drawing;
using Microsoft.VisualStudio;
using System.ComponentModel;
using System.Threading;
using CppLanguageService;

class ClipboardHistoryMenu
{
	CppLanguageService.CppLanguageServiceObject _Parent;

	[DllImport("ole32.dll")]
	private static extern int OleGetClipboard(
		[MarshalAs(UnmanagedType.IUnknown)]
	out object clipboardData);

	[DllImport("ole32.dll")]
	private static extern int OleSetClipboard(
		[MarshalAs(UnmanagedType.IUnknown)]
	object clipboardData);


	class HistoryContextMenu : ContextMenuStrip
	{
		public readonly ThreadStart PasteAction;

		public HistoryContextMenu(ThreadStart onPasteComplete)
		{
			PasteAction = onPasteComplete;
		}
	}

	/// <summary>
	/// Fills selected items with one theme colour, draws nothing in the image margin and picks the
	/// text colour from the selection state.
	/// </summary>
	class HistoryMenuRenderer : ToolStripProfessionalRenderer
	{
		ThemeColors colors;
		public HistoryMenuRenderer(ThemeColors colors)
		{
			this.colors = colors;
		}

		protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
		{
			if (e.Item.Selected)
			{
				using (SolidBrush sb = new SolidBrush(colors.b))
					e.Graphics.FillRectangle(sb, e.Item.ContentRectangle);
				return;
			}

			base.OnRenderMenuItemBackground(e);
		}

		protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
		{
		}

		protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
		{
			e.Item.ForeColor = e.Item.Selected ? colors.h : colors.a;
			base.OnRenderItemText(e);
		}
	}

	public class ClipboardEntry
	{
		public string Text; //Line as copied into the clipboard
		public DateTime Time; //Time of the last usage
		const int MaxLength = 80; //Max length in characters of the ToString() representation
		public object Data; //The entire contents of the clipboard

		/// <summary>
		/// Shows the first non-blank line with a count of the rest: "foo\n\nbar\n" loses its
		/// trailing newline, splits into 3 lines and gives "foo +2 lines"; if no line has content,
		/// as in "  \n ", it gives "(2 empty lines)".
		/// </summary>
		public override string ToString()
		{
			if (Text == null)
				return "(empty)";

			string s = Text.TrimEnd('\r', '\n');
			string extraLinesText = "";
			if (s.Contains("\n"))
			{
				string[] lines = s.Split('\n');

				s = null;
				foreach (var line in lines)
					if (line.Trim('\r', ' ', '\t') != "")
					{
						s = line;
						break;
					}

				if (s == null)
					return string.Format("({0} empty lines)", lines.Length);

				extraLinesText = string.Format(" +{0} line{1}", lines.Length - 1, (lines.Length == 2) ? "" : "s");
			}


			if (s.Length > MaxLength)
				s = s.Substring(0, MaxLength - 3) + "...";


			return s.Replace("\r", "") + extraLinesText;
		}

		/// <summary>
		/// Returns a window of about 80 characters around the first case-insensitive match of
		/// filter in the trimmed line, with "..." marking cut ends, or null when filter is absent.
		/// </summary>
		private string _GetContextForFiltering(string line, string filter)
		{
			line = line.Replace("\r", "").Trim();
			int i = line.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase);
			if (i == -1)
				return null;

			if (i + filter.Length <= MaxLength)
			{
				if (line.Length <= MaxLength)
					return line;
				else
					return line.Substring(0, MaxLength) + "...";
			}

			if (filter.Length >= MaxLength)
				return line.Substring(i, MaxLength) + "...";

			// The spare room is split around the match, with the suffix taking up to half and the
			// prefix the rest. For a 200-character line and a 10-character filter at 100,
			// adjusted, suffix and prefix are each 35, so 80 characters from 65 are shown with
			// "..." on both sides. With the filter at 185, the suffix shrinks to 5 and the prefix
			// grows to 65.
			int adjusted = (MaxLength - filter.Length) / 2;
			int extraSuffix = Math.Min(line.Length - (i + filter.Length), adjusted);
			int extraPrefix = Math.Min(MaxLength - filter.Length - extraSuffix, i);

			int p = i - extraPrefix;
			int len = filter.Length + extraPrefix + extraSuffix;

			string ret = line.Substring(p, len);
			if (p != 0)
				ret = "..." + ret;
			if (p + len < line.Length)
				ret += "...";

			return ret;
		}

		/// <summary>
		/// An empty filter matches every entry with its usual preview. Otherwise, single-line text
		/// is searched whole and multi-line text line by line, and the first matching line is shown
		/// with the count of other lines. Returns null if nothing matches or Text is null.
		/// </summary>
		internal ClipboardMatch Match(string s)
		{
			if (string.IsNullOrEmpty(s))
				return new ClipboardMatch { Preview = ToString(), Entry = this };

			if (Text == null)
				return null;

			if (!Text.Contains("\n"))
			{
				string filtered = _GetContextForFiltering(Text, s);
				if (filtered != null)
					return new ClipboardMatch { Preview = filtered, Entry = this };
				else
					return null;
			}

			string[] lines = Text.TrimEnd('\r', '\n').Split('\n');
			foreach (var line in lines)
			{
				string filtered = _GetContextForFiltering(line, s);
				if (filtered != null)
				{
					string extraLines = string.Format(" +{0} line{1}", lines.Length - 1, (lines.Length == 2) ? "" : "s");
					return new ClipboardMatch { Preview = filtered + extraLines, Entry = this };
				}
			}

			return null;
		}

		/// <summary>
		/// Minutes above 60 are shown in whole hours: 61 to 119 minutes give "1 hour ago", while
		/// exactly 60 still gives "60 minutes ago".
		/// </summary>
		public string TimeAgo
		{
			get
			{
				TimeSpan delta = DateTime.Now - Time;
				if (delta.TotalMinutes < 1)
					return string.Format("{0} seconds ago", (int)delta.TotalSeconds);

				int minutes = (int)delta.TotalMinutes;
				if (minutes == 1)
					return "1 minute ago";

				if (minutes > 60)
				{
					int hours = (minutes / 60);
					if (hours == 1)
						return "1 hour ago";
					return hours.ToString() + " hours ago";
				}

				return minutes.ToString() + " minutes ago";
			}
		}

		public class ClipboardMatch
		{
			public string Preview;
			public ClipboardEntry Entry;
		}
	}

	/// <summary>
	/// Additions and reused entries are appended at the end, and trimming removes from the front.
	/// </summary>
	List<ClipboardEntry> _LastUsedLines = new List<ClipboardEntry>();

	public ClipboardHistoryMenu(CppLanguageService.CppLanguageServiceObject parent)
	{
		_Parent = parent;
	}


	/// <summary>
	/// The passed value is recorded first, as a text-only entry, when it is non-empty and differs
	/// from the clipboard text. The current clipboard text is then recorded with the OLE object, so
	/// it ends up as the newest entry.
	/// </summary>
	public void RecordClipboard(string newClipboardValue)
	{
		if (!_Parent.Settings.TypingAssist.TrackClipboardHistory)
			return;

		string text = ClipboardHelper.GetText(IntPtr.Zero);
		if (newClipboardValue != text && !string.IsNullOrEmpty(newClipboardValue))
			AddClipboardEntry(newClipboardValue, null);

		object backup;
		OleGetClipboard(out backup);
		AddClipboardEntry(text, backup);
	}

	private void AddClipboardEntry(string text, object backup)
	{
		// Returning right after moving a match keeps the enumerator from advancing over the
		// changed list. A repeat keeps its old data object when no new one is supplied.
		foreach (var entry in _LastUsedLines)
			if (entry.Text == text)
			{
				_LastUsedLines.Remove(entry);
				_LastUsedLines.Add(entry);
				entry.Time = DateTime.Now;
				if (backup != null)
					entry.Data = backup;
				return;
			}

		_LastUsedLines.Add(new ClipboardEntry { Text = text, Time = DateTime.Now, Data = backup });

		// Trims from the oldest end: with a history size of 20 and 22 entries, the first 2 are
		// removed.
		int extra = _LastUsedLines.Count - _Parent.Settings.TypingAssist.ClipboardHistorySize;
		if(extra > 0)
			_LastUsedLines.RemoveRange(0, extra);
	}

	public bool ShowHistoryMenu(int x, int y, ThreadStart onPasteComplete)
	{
		if (!_Parent.Settings.TypingAssist.TrackClipboardHistory)
			return false;

		if (_LastUsedLines.Count < 2)
			return false;

		ThemeColors colors = _Parent.ServiceWrapper.Colorizer.b_2();

		var ctx = new HistoryContextMenu(onPasteComplete);
		ctx.BackColor = colors.f;
		ctx.ForeColor = colors.a;
		ctx.Renderer = new HistoryMenuRenderer(colors);

		for (int i = _LastUsedLines.Count - 1, n = 0; (i >= 0) && (n < _Parent.Settings.TypingAssist.MaxClipboardHistoryLines); i--, n++)
		{
			var item = new ToolStripMenuItem(_LastUsedLines[i].ToString()) { Tag = _LastUsedLines[i] };
			item.Click += new EventHandler(_PasteHistoryItem_Click);
			// Values of n from 0 to 10 map to F1 through F11, leaving F12 for the search item.
			if (n <= 10)
				item.ShortcutKeys = Keys.F1 + n;
			ctx.Items.Add(item);
		}

		var more = new ToolStripMenuItem("(search...)");
		more.Image = CyraTec.Resources.search16;
		more.Click += new EventHandler(_PasteHistoryMore_Click);
		more.ShortcutKeys = Keys.F12;
		ctx.Items.Add(more);

		// Item 0 is the newest entry, which RecordClipboard makes the current clipboard text, so
		// the popup opens with the entry before it selected.
		ctx.Opening += new CancelEventHandler((q, e) => _SelectFirstItem(q, e));
		// Releases the popup once the current message has been handled, so that click handlers
		// still reach their parent menu.
		ctx.Closed += new ToolStripDropDownClosedEventHandler((q, e) => ctx.BeginInvoke(new MethodInvoker(ctx.Dispose)));
		ctx.Show(x, y);
		return true;
	}

	private void _SelectFirstItem(object sender, CancelEventArgs e)
	{
		ContextMenuStrip ctx = sender as ContextMenuStrip;
		if (ctx == null || ctx.Items.Count < 2)
			return;

		ctx.Items[1].Select();
	}

	private void _PasteHistoryMore_Click(object sender, EventArgs e)
	{
		ToolStripMenuItem item = sender as ToolStripMenuItem;
		if (item == null)
			return;

		HistoryContextMenu ctx = (item.GetCurrentParent() as HistoryContextMenu);
		if (ctx == null)
			return;

		using (ClipboardHistoryForm f = new ClipboardHistoryForm(_LastUsedLines))
			if (((IDialog)f).i() == DialogResult.OK)
				_SelectClipboardEntry(ctx, f.SelectedItem);
	}

	private void _PasteHistoryItem_Click(object sender, EventArgs e)
	{
		ToolStripMenuItem item = sender as ToolStripMenuItem;
		if (item == null)
			return;

		HistoryContextMenu ctx = (item.GetCurrentParent() as HistoryContextMenu);
		if (ctx == null)
			return;

		ClipboardEntry entry = item.Tag as ClipboardEntry;
		if (entry == null)
			return;

		_SelectClipboardEntry(ctx, entry);
	}

	private void _SelectClipboardEntry(HistoryContextMenu ctx, ClipboardEntry entry)
	{
		if (entry == null)
			return;

		// Restores the full OLE object when there is one. It falls back to plain text if there is
		// none or the call returns a failing HRESULT.
		if (entry.Data == null || ErrorHandler.Failed(OleSetClipboard(entry.Data)))
			ClipboardHelper.SetText(IntPtr.Zero, entry.Text);

		// The picked entry becomes newest before the stored paste callback runs.
		_LastUsedLines.Remove(entry);
		_LastUsedLines.Add(entry);
		entry.Time = DateTime.Now;

		ctx.PasteAction();
	}
}
