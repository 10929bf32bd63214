/*
 * Keeps a most-recent-last history of clipboard texts, each with the OLE data object captured at
 * the time, and offers a themed popup menu and a search dialog to put an older entry back on the
 * clipboard. TrackText feeds RegisterClipboardContentChange, which moves duplicates to the end and
 * trims the oldest entries to the configured size. ShowMenu lists entries newest first, and a
 * click or search result goes through PasteEntry, which restores the clipboard and then runs the
 * callback given to ShowMenu. Every public path first checks the TrackClipboardHistory setting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using EnvDTE;
using System.Threading;
using Dravidor.GUI.WPF;
using CyraTec;

class ClipboardHistoryManager
{
	#region P/Invoke for Win32 API
	/// <summary>
	/// Gets the clipboard's data object as a raw COM IUnknown, so all of its formats can be stored
	/// and restored later, not just its text.
	/// </summary>
	[DllImport("ole32.dll", CharSet = CharSet.Unicode)]
	private static extern int OleGetClipboard([Out, MarshalAs(UnmanagedType.IUnknown)] out object dataObject);

	[DllImport("ole32.dll", CharSet = CharSet.Unicode)]
	private static extern int OleSetClipboard([In, MarshalAs(UnmanagedType.IUnknown)] object dataObject);
	#endregion

	public class ClipboardEntry
	{
		public string Text;
		public DateTime Timestamp;

		private const int MaxSingleLineLength = 80;

		/// <summary>
		/// Builds a one-line menu label. The first non-blank line is shown, cut to 77 characters
		/// plus "...", then a count of the other lines. For example, "a\r\nb\r\nc" gives "a +2
		/// lines".
		/// </summary>
		public override string ToString()
		{
			if (Text == null)
				return "(empty)";
			string ret = Text.TrimEnd('\r', '\n');
			string linesString = "";
			if (ret.Contains("\n"))
			{
				string[] lines = ret.Split('\n');
				ret = null;
				foreach (var l in lines)
					if (l.Trim('\r', ' ', '\t') != "")
					{
						ret = l;
						break;
					}
				if (ret == null)
					return string.Format("({0} empty lines)", lines.Length);
				linesString = string.Format(" +{0} line{1}", lines.Length - 1, lines.Length == 2 ? "" : "s");
			}
			if (ret.Length > MaxSingleLineLength)
				ret = ret.Substring(0, MaxSingleLineLength - 3) + "...";
			return ret.Replace("\r", "") + linesString;
		}

		/// <summary>
		/// Returns an excerpt of at most 80 characters around the first case-insensitive match, or
		/// null if nothing matches. If the match ends within the first 80 characters, the excerpt
		/// starts at the text's start.
		/// </summary>
		private string GetMatchingExcerpt(string s, string filter)
		{
			s = s.Replace("\r", "").Trim();
			int pos = s.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase);
			if (pos == -1)
				return null;

			if (pos + filter.Length <= MaxSingleLineLength)
			{
				if (s.Length <= MaxSingleLineLength)
					return s;
				else
					return s.Substring(0, MaxSingleLineLength) + "...";
			}

			if (filter.Length >= MaxSingleLineLength)
				return s.Substring(pos, MaxSingleLineLength) + "...";

			// Puts the match near the middle, and space unused on the right goes to the left. With
			// a 10-character filter at pos 100 in a 200-character text, extraSpace=35,
			// roomRight=35 and roomLeft=35, giving Substring(65,80) with "..." on both ends. If
			// the text is 115 characters long instead, roomRight=5 and roomLeft=65, so there is no
			// trailing "...".
			int extraSpace = (MaxSingleLineLength - filter.Length) / 2;
			int roomRight = Math.Min(s.Length - pos - filter.Length, extraSpace);
			int roomLeft = Math.Min(MaxSingleLineLength - filter.Length - roomRight, pos);

			int extraLeft = pos - roomLeft;
			int totalLength = filter.Length + roomLeft + roomRight;
			string ret = s.Substring(extraLeft, totalLength);
			if (extraLeft != 0)
				ret = "..." + ret;
			if (extraLeft + totalLength != s.Length)
				ret += "...";
			return ret;
		}

		public class SearchMatch
		{
			public string Snippet;
			public ClipboardEntry Entry;
		}

		/// <summary>
		/// An empty filter matches every entry, using the normal label. Otherwise multi-line text
		/// is searched line by line, and the first matching line becomes the snippet along with the
		/// count of the other lines.
		/// </summary>
		internal SearchMatch MatchSearch(string filter)
		{
			if (string.IsNullOrEmpty(filter))
				return new SearchMatch() { Entry = this, Snippet = ToString() };

			if (Text == null)
				return null;

			if (!Text.Contains("\n"))
			{
				string match = GetMatchingExcerpt(Text, filter);
				if (match != null)
					return new SearchMatch() { Snippet = match, Entry = this };
				else
					return null;
			}
			
			string[] lines = Text.TrimEnd('\r', '\n').Split('\n');
			foreach(string l in lines)
			{
				string match = GetMatchingExcerpt(l, filter);
				if (match != null)
				{
					string extra =  string.Format(" +{0} line{1}", lines.Length - 1, lines.Length == 2 ? "" : "s");
					return new SearchMatch() { Snippet = match + extra, Entry = this };
				}
				
			}

			return null;
		}

		public string TimeAgo
		{
			get
			{
				TimeSpan span = DateTime.Now - Timestamp;
				if (span.TotalMinutes < 1)
					return string.Format("{0} seconds ago", (int)span.TotalSeconds);
				int minutes = (int)span.TotalMinutes;
				if (minutes == 1)
					return "1 minute ago";
				// Above 60 minutes the value is shown in whole hours, so 125 minutes gives "2
				// hours ago".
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

		/// <summary>
		/// The OLE data object taken from the clipboard. It is null for entries recorded only as
		/// replaced text, and PasteEntry then falls back to plain text.
		/// </summary>
		public object Data;
	}


	CppLanguageService.CppLanguageServiceObject mProvider;
	List<ClipboardEntry> mEntries = new List<ClipboardEntry>();

	public ClipboardHistoryManager(CppLanguageService.CppLanguageServiceObject provider)
	{
		mProvider = provider;
	}

	/// <summary>
	/// The content being replaced is recorded first, with no data object, and the new clipboard
	/// content second, so the new content ends up as the most recent entry.
	/// </summary>
	public void TrackText(string replacedClipboardContent)
	{
		if(!mProvider.Settings.TypingAssist.TrackClipboardHistory)
			return;

		string newClipboardContents = ClipboardNative.GetClipboardText(IntPtr.Zero);
		if (newClipboardContents != replacedClipboardContent && !string.IsNullOrEmpty(replacedClipboardContent))
			RegisterClipboardContentChange(replacedClipboardContent, null);

		object dataObject;
		OleGetClipboard(out dataObject);
		RegisterClipboardContentChange(newClipboardContents, dataObject);
	}

	private void RegisterClipboardContentChange(string text, object dataObject)
	{
		// The loop returns right after changing the list, so the enumerator is never advanced over
		// a modified list.
		foreach (var e in mEntries)
			if (e.Text == text)
			{
				mEntries.Remove(e);
				mEntries.Add(e);
				e.Timestamp = DateTime.Now;
				// A re-copied text keeps its earlier data object unless a new one was captured.
				if(dataObject != null)
					e.Data = dataObject;
				return;
			}

		mEntries.Add(new ClipboardEntry() { Text = text, Timestamp = DateTime.Now, Data = dataObject });
		// Drops the oldest entries from the front. For example, with a size of 20 and 21 entries,
		// the entry at index 0 is removed.
		if (mEntries.Count > mProvider.Settings.TypingAssist.ClipboardHistorySize)
			mEntries.RemoveRange(0, mEntries.Count - mProvider.Settings.TypingAssist.ClipboardHistorySize);
	}

	public bool ShowMenu(int x, int y, ThreadStart onProcess)
	{
		if (!mProvider.Settings.TypingAssist.TrackClipboardHistory)
			return false;

		// The menu is only shown when there is at least one entry besides the newest one.
		if (mEntries.Count < 2)
			return false;

		ThemeService.ThemeColors scheme = ((ThemeService)mProvider.ServiceWrapper.ColorScheme).GetCurrentColors();
		HistoryMenu m = new HistoryMenu(onProcess);
		m.BackColor = scheme.NormalColumnBackground.ToWinformsColor();
		m.ForeColor = scheme.NormalText.ToWinformsColor();
		m.Renderer = new HistoryMenuRenderer(scheme);
		// Walks from the newest entry back, stopping at MaxClipboardHistoryLines items.
		for (int i = mEntries.Count - 1, shortcutIndex = 0; i >= 0 && shortcutIndex < mProvider.Settings.TypingAssist.MaxClipboardHistoryLines; i--, shortcutIndex++)
		{
			var item = new System.Windows.Forms.ToolStripMenuItem(mEntries[i].ToString()) { Tag = mEntries[i] };
			item.Click += OnUseClipboardHistoryItem;
			// Indexes 0 to 10 get F1 to F11, which leaves F12 free for the search item.
			if (shortcutIndex <= 10)
				item.ShortcutKeys = System.Windows.Forms.Keys.F1 + shortcutIndex;
			m.Items.Add(item);
		}

		System.Windows.Forms.ToolStripMenuItem searchItem = new System.Windows.Forms.ToolStripMenuItem("(search...)");
		searchItem.Image = Resources.search16;
		searchItem.Click += OnSearchClipboardHistoryItem;
		searchItem.ShortcutKeys = System.Windows.Forms.Keys.F12;
		m.Items.Add(searchItem);

		m.Opening += new System.ComponentModel.CancelEventHandler(OnContextMenuOpening);
		m.Show(x, y);
		return true;
	}

	void OnSearchClipboardHistoryItem(object sender, EventArgs e)
	{
		
		System.Windows.Forms.ToolStripMenuItem item = sender as System.Windows.Forms.ToolStripMenuItem;
		if (item == null)
			return;
		HistoryMenu menu = item.GetCurrentParent() as HistoryMenu;
		if (menu == null)
			return;

		// The dialog gets the full history, not only the entries that fit in the menu.
		using (ClipboardDialog form = new ClipboardDialog(mEntries))
		{
			if (form.ShowModal() == System.Windows.Forms.DialogResult.OK)
				PasteEntry(menu, form.SelectedItem);
		}
	}

	void OnUseClipboardHistoryItem(object sender, EventArgs e)
	{
		System.Windows.Forms.ToolStripMenuItem item = sender as System.Windows.Forms.ToolStripMenuItem;
		if(item == null)
			return;
		HistoryMenu menu = item.GetCurrentParent() as HistoryMenu;
		if(menu == null)
			return;
		ClipboardEntry entry = item.Tag as ClipboardEntry;
		if (entry == null)
			return;
		PasteEntry(menu, entry);
	}

	private void PasteEntry(HistoryMenu menu, ClipboardEntry entry)
	{
		if (entry == null)
			return;

		// Restores the stored data object with all its formats. If there is none, or
		// OleSetClipboard fails, only the text is set.
		if (entry.Data == null || Microsoft.VisualStudio.ErrorHandler.Failed(OleSetClipboard(entry.Data)))
			ClipboardNative.SetClipboardText(IntPtr.Zero, entry.Text);

		// The pasted entry becomes the most recent one, the same way as a re-copy in
		// RegisterClipboardContentChange.
		mEntries.Remove(entry);
		mEntries.Add(entry);
		entry.Timestamp = DateTime.Now;

		// Runs after the clipboard has been set, so the callback sees the chosen entry's content.
		menu.OnPaste();
	}

	void OnContextMenuOpening(object sender, System.ComponentModel.CancelEventArgs e)
	{
		var menu = sender as System.Windows.Forms.ContextMenuStrip;
		// Item 0 is the newest entry, so the second-newest entry is preselected.
		if(menu != null && menu.Items.Count >= 2)
			menu.Items[1].Select();
	}

	/// <summary>
	/// Carries the callback passed to ShowMenu, so the click handlers can reach it from the item's
	/// parent menu.
	/// </summary>
	class HistoryMenu : System.Windows.Forms.ContextMenuStrip
	{
		public readonly ThreadStart OnPaste;

		public HistoryMenu(ThreadStart func)
		{
			OnPaste = func;
		}
	}

	private class HistoryMenuRenderer : System.Windows.Forms.ToolStripProfessionalRenderer
	{
		public HistoryMenuRenderer(ThemeService.ThemeColors scheme)
		{
			mScheme = scheme;
		}
		ThemeService.ThemeColors mScheme;

		/// <summary>
		/// Selected items are filled with the theme's selection color, and all other items are
		/// drawn by the base renderer.
		/// </summary>
		protected override void OnRenderMenuItemBackground(System.Windows.Forms.ToolStripItemRenderEventArgs e)
		{
			if (e.Item.Selected)
			{
				using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(mScheme.SelectedBackground.ToWinformsColor()))
					e.Graphics.FillRectangle(brush, e.Item.ContentRectangle);
			}
			else
				base.OnRenderMenuItemBackground(e);
		}

		/// <summary>
		/// Left empty so the image margin is not painted and the menu background stays in theme
		/// colors.
		/// </summary>
		protected override void OnRenderImageMargin(System.Windows.Forms.ToolStripRenderEventArgs e)
		{
		}

		protected override void OnRenderItemText(System.Windows.Forms.ToolStripItemTextRenderEventArgs e)
		{
			e.Item.ForeColor = (e.Item.Selected ? mScheme.SelectedText : mScheme.NormalText).ToWinformsColor();
			base.OnRenderItemText(e);
		}
	}
}
