/*
 * Keeps a bounded, most-recent-last history of clipboard contents and shows it as a themed popup
 * menu for restoring an older entry. RecordClipboard is called with the text about to be copied;
 * it records that text and the clipboard's current contents, together with the live OLE data
 * object. ShowHistoryMenu lists entries newest first, and ShowHistoryItemSearchDialog opens a
 * search form over the same list. Choosing an entry goes through LoadMenuItem, which puts it back
 * on the clipboard, moves it to the end of the list and calls the menu's callback.
 */
using Dravidor.GUI.WPF;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualStudio;

class ClipboardHistoryManager
{
	private CppLanguageService.CppLanguageServiceObject languageService;

	public ClipboardHistoryManager(CppLanguageService.CppLanguageServiceObject languageService)
	{
		this.languageService = languageService;
	}

	/// <summary>
	/// A matching text is treated as reuse: the entry moves to the end and gets a new timestamp,
	/// and the loop returns at once after changing the list. A new entry is appended and the oldest
	/// are cut from the front, e.g. size 3 with 4 entries removes index 0.
	/// </summary>
	void CopyClipboardIfChanged(string clipboardText, object clipboardData)
	{
		foreach (ClipboardEntry entry in savedEntries)
		{
			if (entry.Text == clipboardText)
			{
				savedEntries.Remove(entry);
				savedEntries.Add(entry);
				entry.Timestamp = DateTime.Now;
				// A null data object never overwrites one saved earlier, so plain-text records
				// keep any richer formats.
				if (clipboardData != null)
					entry.ClipboardData = clipboardData;
				return;
			}
		}

		savedEntries.Add(new ClipboardEntry() { Text = clipboardText, Timestamp = DateTime.Now, ClipboardData = clipboardData });
		if (savedEntries.Count > languageService.Settings.TypingAssist.ClipboardHistorySize)
			savedEntries.RemoveRange(0, savedEntries.Count - languageService.Settings.TypingAssist.ClipboardHistorySize);
	}

	public void RecordClipboard(string newClipoardText)
	{
		if (!languageService.Settings.TypingAssist.TrackClipboardHistory)
			return;

		// The current clipboard text is read before anything changes; it may be null, which is
		// stored as an entry whose preview is "(empty)".
		string previousClipboardText = ClipboardHelper.GetText(IntPtr.Zero);
		if (newClipoardText != previousClipboardText && !String.IsNullOrEmpty(newClipoardText))
			CopyClipboardIfChanged(newClipoardText, null);
		object data;
		OleGetClipboard(out data);
		// The existing clipboard content is recorded after the new text, paired with the OLE
		// object, so it can later be restored with all its formats.
		CopyClipboardIfChanged(previousClipboardText, data);
	}

	/// <summary>
	/// Ordered oldest first; the newest entry is always the last element.
	/// </summary>
	List<ClipboardEntry> savedEntries = new List<ClipboardEntry>();

	public class ClipboardEntry
	{
		public string Text;
		public DateTime Timestamp;
		public object ClipboardData; //This is the last observed DataObject in that clipboard

		const int MaxLineLength = 80;

		public override string ToString()
		{
			if (Text == null)
				return "(empty)";
			// For "a\n\nb\n" this gives lines {"a","","b"}, so the preview is "a +2 lines"; if
			// every line is blank, e.g. "\n \n", it is "(2 empty lines)".
			string result = Text.TrimEnd('\r', '\n');
			string suffix = "";
			if (result.Contains('\n'))
			{
				string[] lines = result.Split('\n');
				result = null;
				foreach (string line in lines)
					if (line.Trim('\r', ' ', '\t') != "")
					{
						result = line;
						break;
					}
				if (result == null)
					return String.Format("({0} empty lines)", lines.Length);
				suffix = String.Format(" +{0} line{1}", lines.Length - 1, lines.Length == 2 ? "" : "s");
			}

			// Longer previews keep 77 characters plus "..." to stay at 80.
			if (result.Length > MaxLineLength)
				result = result.Substring(0, MaxLineLength - 3) + "...";
			return result.Replace("\r", "") + suffix;
		}

		/// <summary>
		/// Returns a preview of at most 80 characters around the first case-insensitive match, or
		/// null when there is none.
		/// </summary>
		string TruncateLine(string text, string substring)
		{
			text = text.Replace("\r", "").Trim();
			int index = text.IndexOf(substring, StringComparison.InvariantCultureIgnoreCase);
			if (index == -1)
				return null;

			if (index + substring.Length <= MaxLineLength)
			{
				if (text.Length <= MaxLineLength)
					return text;
				return text.Substring(0, MaxLineLength) + "...";
			}

			if (substring.Length >= MaxLineLength)
				return text.Substring(index, MaxLineLength) + "...";

			// Example: 200 characters with a 10-character match at 100 gives maxTail 35, tailSize
			// 35, headSize 35, start 65, length 80, then "..." on both sides.
			int maxTail = (MaxLineLength - substring.Length) / 2;
			int tailSize = Math.Min(text.Length - (index + substring.Length), maxTail);
			int headSize = Math.Min(MaxLineLength - substring.Length - tailSize, index);
			int startIndex = index - headSize;
			int actualLength = substring.Length + headSize + tailSize;

			string result = text.Substring(startIndex, actualLength);
			if (startIndex != 0)
				result = "..." + result;

			if (startIndex + actualLength < text.Length)
				result += "...";

			return result;
		}

		internal SearchResult FindMatch(string substring)
		{
			// An empty query matches every entry, using the normal preview.
			if (String.IsNullOrEmpty(substring))
				return new SearchResult() { Entry = this, Preview = ToString() };
			if (Text == null)
				return null;

			if (!Text.Contains("\n"))
			{
				string text = TruncateLine(Text, substring);
				if (text != null)
					return new SearchResult() { Preview = text, Entry = this };

				return null;
			}

			// Only the first matching line is shown, followed by a count of the other lines.
			string[] lines = Text.TrimEnd('\r', '\n').Split('\n');
			foreach (string line in lines)
			{
				string text = TruncateLine(line, substring);
				if (text != null)
				{
					string suffix = String.Format(" +{0} line{1}", lines.Length - 1, lines.Length == 2 ? "" : "s");
					return new SearchResult() { Preview = text + suffix, Entry = this };
				}
			}
			return null;
		}

		public class SearchResult
		{
			public string Preview;
			public ClipboardEntry Entry;
		}

		public string TimeAgo
		{
			get
			{
				// Under a minute shows seconds; 150 minutes shows "2 hours ago", while exactly 60
				// still shows "60 minutes ago".
				TimeSpan span = DateTime.Now - Timestamp;
				if (span.TotalMinutes < 1)
					return String.Format("{0} seconds ago", (int)span.TotalSeconds);

				int minutes = (int)(span.TotalMinutes);
				if (minutes == 1)
					return "1 minute ago";
				if (minutes > 60)
				{
					int hours = minutes / 60;
					if (hours == 1)
						return "1 hour ago";
					else
						return hours.ToString() + " hours ago";
				}

				return minutes.ToString() + " minutes ago";
			}
		}
	}

	class HistoryMenu : ContextMenuStrip
	{
		/// <summary>
		/// Called after an entry has been placed on the clipboard.
		/// </summary>
		public readonly ThreadStart PasteCompleted;
		public HistoryMenu(ThreadStart refresher)
		{
			PasteCompleted = refresher;
		}
	}

	public bool ShowHistoryMenu(int x, int y, ThreadStart refreshMenu)
	{
		if (!languageService.Settings.TypingAssist.TrackClipboardHistory)
			return false;
		// The newest entry is already on the clipboard, so one entry offers nothing to choose.
		if (savedEntries.Count < 2)	//Do not show empty history
			return false;

		var theme = ((VisualStudioColorProvider) languageService.ServiceWrapper.FontsAndColors).GetThemeColors();

		HistoryMenu menu = new HistoryMenu(refreshMenu);
		menu.BackColor = theme.ListItemBackground.ToWinformsColor();
		menu.ForeColor = theme.ListItemForeground.ToWinformsColor();
		menu.Renderer = new HistoryMenuRenderer(theme);

		// Walks from the newest entry back, at most MaxClipboardHistoryLines items.
		for (int i = savedEntries.Count - 1, ctr = 0; i >= 0 && ctr < languageService.Settings.TypingAssist.MaxClipboardHistoryLines; i--, ctr++)
		{
			ToolStripMenuItem item = new ToolStripMenuItem(savedEntries[i].ToString());
			item.Tag = savedEntries[i];
			item.Click += CopyMenuItemClick;
			// The first eleven items get F1 to F11, since the Keys values for F1 to F11 are
			// consecutive; F12 is kept for search.
			if (ctr <= 10)
				item.ShortcutKeys = Keys.F1 + ctr;
			menu.Items.Add(item);
		}

		ToolStripMenuItem searchItem = new ToolStripMenuItem("(search...)");
		searchItem.Image = CyraTec.Resources.search16;
		searchItem.Click += ShowHistoryItemSearchDialog;
		searchItem.ShortcutKeys = Keys.F12;
		menu.Items.Add(searchItem);

		menu.Opening += (s, e) =>
		{
			var strip = s as ContextMenuStrip;
			if (strip != null && strip.Items.Count >= 2)
				strip.Items[1].Select();
		};
		// Disposal is queued with BeginInvoke so it runs after the Closed handler and the menu's
		// own close handling return.
		menu.Closed += (s, e) => menu.BeginInvoke(new MethodInvoker(menu.Dispose));
		menu.Show(x, y);
		return true;
	}

	private void ShowHistoryItemSearchDialog(object sender, EventArgs e)
	{
		var src = sender as ToolStripMenuItem;
		if (src == null)
			return;

		// Without a HistoryMenu parent there is no callback to run after the paste.
		var menu = src.GetCurrentParent() as HistoryMenu;
		if(menu == null)
			return;

		using(ClipboardRingForm w = new ClipboardRingForm(savedEntries))
		{
			if (w.ShowDialog() == DialogResult.OK)
				LoadMenuItem(menu, w.SelectedEntry);
		}
	}

	private void CopyMenuItemClick(object sender, EventArgs e)
	{
		var src = sender as ToolStripMenuItem;
		if (src == null)
			return;

		var menu = src.GetCurrentParent() as HistoryMenu;
		if (menu == null)
			return;

		var entry = src.Tag as ClipboardEntry;
		if (entry == null)
			return;

		LoadMenuItem(menu, entry);
	}

	private void LoadMenuItem(HistoryMenu menu, ClipboardEntry entry)
	{
		if (entry == null)
			return;

		// Restores the saved OLE object when present; a null object or a failed HRESULT falls back
		// to plain text.
		if (entry.ClipboardData == null || ErrorHandler.Failed(OleSetClipboard(entry.ClipboardData)))
			ClipboardHelper.SetText(IntPtr.Zero, entry.Text);
		// A restored entry becomes the newest, just as in CopyClipboardIfChanged.
		savedEntries.Remove(entry);
		savedEntries.Add(entry);
		entry.Timestamp = DateTime.Now;

		menu.PasteCompleted();
	}

	[DllImport("ole32.dll")]
	static extern int OleSetClipboard([MarshalAs(UnmanagedType.IUnknown)] object dataObject);

	[DllImport("ole32.dll")]
	static extern int OleGetClipboard([MarshalAs(UnmanagedType.IUnknown)] out object dataObject);

	class HistoryMenuRenderer : ToolStripProfessionalRenderer
	{
		VisualStudioColorProvider.ThemeColors theme;
		public HistoryMenuRenderer(VisualStudioColorProvider.ThemeColors theme)
		{
			this.theme = theme;
		}

		/// <summary>
		/// Only selected items are filled with the theme's selection colour; others use the base
		/// painting over the menu BackColor.
		/// </summary>
		protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
		{
			if (e.Item.Selected)
			{

				using (var brush = new System.Drawing.SolidBrush(theme.ListItemSelectedBackground.ToWinformsColor()))
					e.Graphics.FillRectangle(brush, e.Item.ContentRectangle);
			}
			else
				base.OnRenderMenuItemBackground(e);
		}

		/// <summary>
		/// Left empty so the image margin is not painted.
		/// </summary>
		protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
		{
		}

		protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
		{
			// The colour is set before the base call, which draws the text with the item's
			// ForeColor.
			e.Item.ForeColor = (e.Item.Selected ? theme.ListItemSelectedForeground : theme.ListItemForeground).ToWinformsColor();
			base.OnRenderItemText(e);
		}
	}


}
