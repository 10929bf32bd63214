/*
 * Drives a suggestion popup from the editor. RefilterCollection has the session filter its entries
 * by the text in the key handler's current range, then fills the list and keeps _ShownIndices as a
 * map from list rows to entry indices. Up and down keys move the selection, and typed characters
 * go to the key handler together with the mapped selected entry. A selection change schedules a
 * delayed description tooltip. CloseRequested fires at most once: when the session is invalidated
 * or disposed, when an entry is committed or when a commit key is typed. Dispose cancels the
 * tooltip and unhooks the session.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using MeldeTia.Tools;

namespace VisualGDB.WPF.IntelliSense
{
	/// <summary>
	/// The editor side of a SmartSuggestionListPopup: keeps the list filtered by the typed text,
	/// moves the selection on Up/Down (LogLevel.Low/Normal), hands typed characters to the session's
	/// key handler (which commits the selected entry when the character commits) and asks the
	/// popup host to close when an entry was committed, a commit key was typed or the session ended.
	/// </summary>
	public class CompletionPresenter : IEditorView
	{
		readonly SmartSuggestionListPopup _Popup;
		readonly SuggestionSession _Session;
		readonly Func<int, Action, IDisposable> _DelayedCallback;
		readonly int _TooltipDelay;
		/// <summary>
		/// Row i of the list shows entry _ShownIndices[i]; the two differ because filtering leaves
		/// entries out.
		/// </summary>
		readonly List<int> _ShownIndices = new List<int>();
		IDisposable _PendingTooltip;
		/// <summary>
		/// Set by RequestClose or Dispose; it blocks a second CloseRequested and stops a tooltip
		/// that fires late.
		/// </summary>
		bool _Closed;

		public event Action CloseRequested;

		public CompletionPresenter(SmartSuggestionListPopup popup, SuggestionSession session, Func<int, Action, IDisposable> delayedCallback, int tooltipDelay)
		{
			_Popup = popup;
			_Session = session;
			_DelayedCallback = delayedCallback;
			_TooltipDelay = tooltipDelay;
			_Session.AddInvalidatedHandler(OnSessionInvalidated);
			_Popup.List.SelectionChanged += (s, e) => ScheduleTooltip();
			// A double-click is handled as if a tab had been typed, so it goes through the same
			// path as the keyboard.
			_Popup.List.MouseDoubleClick += (s, e) => OnCharacterIntercepted('\t');
			RefilterCollection();
		}

		public object Control => _Popup;

		/// <summary>
		/// The entry selected in the list, as an index into the session's entries; -1 for none.
		/// </summary>
		public int SelectedEntry
		{
			get
			{
				int i = _Popup.List.SelectedIndex;
				return i >= 0 && i < _ShownIndices.Count ? _ShownIndices[i] : -1;
			}
		}

		void OnSessionInvalidated(object sender, EventArgs e) => RequestClose();

		void RequestClose()
		{
			if (_Closed)
				return;
			_Closed = true;
			CloseRequested?.Invoke();
		}

		public void RefilterCollection()
		{
			var handler = _Session.KeyHandler;
			if (_Session.IsDisposed || (handler?.IsDisposed ?? false))
			{
				RequestClose();
				return;
			}

			var result = _Session.UpdateList(handler?.GetCurrentTextRange().Text ?? "");
			var entries = _Session.GetEntries();
			_ShownIndices.Clear();
			_Popup.List.Items.Clear();
			foreach (var match in result.Items ?? new List<CompletionSearcher.MatchEntry>())
			{
				// Matches without an index, or with an index past the end of the entries, are
				// dropped, so every row maps to a valid entry.
				if (!match.HasIndex || match.Index >= entries.Length)
					continue;
				_ShownIndices.Add(match.Index);
				_Popup.List.Items.Add(entries[match.Index].Text);
			}
			// The session's selected index is used as a row index and falls back to -1 when the
			// list has fewer rows. For example, 5 with 3 rows selects nothing.
			_Popup.List.SelectedIndex = result.SelectedIndex < _ShownIndices.Count ? result.SelectedIndex : -1;
			if (_Popup.List.SelectedItem != null)
				_Popup.List.ScrollIntoView(_Popup.List.SelectedItem);
		}

		public bool OnCompletionKeyIntercepted(LogLevel key)
		{
			int count = _Popup.List.Items.Count;
			if (count == 0)
				return false;
			int index = _Popup.List.SelectedIndex;
			switch (key)
			{
				case LogLevel.Low:
					// Low moves the selection up and Normal moves it down, both clamped to the
					// list. From no selection (-1), either key selects row 0.
					index = Math.Max(0, index - 1);
					break;
				case LogLevel.Normal:
					index = Math.Min(count - 1, index + 1);
					break;
				default:
					// Any other key returns false, so this presenter does not consume it.
					return false;
			}
			_Popup.List.SelectedIndex = index;
			_Popup.List.ScrollIntoView(_Popup.List.SelectedItem);
			return true;
		}

		public CharacterInterceptResult OnCharacterIntercepted(char character)
		{
			var handler = _Session.KeyHandler;
			if (handler == null || handler.IsDisposed)
			{
				RequestClose();
				return default(CharacterInterceptResult);
			}

			var result = handler.ProcessTypedChar(handler.GetCurrentTextRange().Text, character, SelectedEntry, false, out bool committed);
			if (committed || CharacterInterceptResult.IsCommitKey(character))
				RequestClose();
			return result;
		}

		public void OnCaretMoved(ZalmeZa.Editor.Coordinates.SourceCoordinates position) => RefilterCollection();

		void ScheduleTooltip()
		{
			_PendingTooltip?.Dispose();
			_Popup.DescriptionToolTip.IsOpen = false;
			int entry = SelectedEntry;
			if (entry < 0 || _DelayedCallback == null)
				return;
			_PendingTooltip = _DelayedCallback(_TooltipDelay, () =>
			{
				// The delayed callback does nothing if the popup has closed or the selection has
				// moved on while it waited.
				if (_Closed || SelectedEntry != entry)
					return;
				var description = _Session.Searcher.DescribeAt(entry);
				if (description == null)
					return;
				_Popup.DescriptionToolTip.Content = description.ToString();
				_Popup.DescriptionToolTip.IsOpen = true;
			});
		}

		public void Dispose()
		{
			_Closed = true;
			_PendingTooltip?.Dispose();
			_Popup.DescriptionToolTip.IsOpen = false;
			_Session.RemoveInvalidatedHandler(OnSessionInvalidated);
		}
	}
}
