/*
 * A popup that lists command-line completion suggestions, with its view model. The model filters a
 * fixed suggestion array by the token under the caret, which it rereads through
 * CommandLineSuggestionCommitter, and it tracks a selected item. It reacts to intercepted input:
 * Tab commits, slash or backslash closes, Return closes, and LogLevel.Low/Normal move the
 * selection up or down. A slash commits first when the Slash trigger is set. Each close path can
 * record a TerminalPopupCloseReason and raises CloseRequested. The owner calls Dispose, which
 * raises Disposed.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Editor.Coordinates;

namespace GardaTec.Terminal
{
	/// <summary>
	/// Interaction logic for CommandCompletionPopup.xaml
	/// </summary>
	public partial class CommandCompletionPopup : UserControl
	{
		public CommandCompletionPopup(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; }

		void ScrollSelectionIntoView()
		{
			// Any exception from scrolling is ignored, so a failed scroll never interrupts a
			// filter or selection change.
			try
			{
				var item = this.listBox.SelectedItem;
				if (item != null)
					listBox.ScrollIntoView(item);
			}
			catch { }
		}

		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// Errors are reported through the GUI service rather than thrown out of the mouse
				// event handler.
				Model.CommitSelection();
			}
			catch(Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		/// <summary>
		/// The constructor creates its own popup control and filters at once, so FilteredResults
		/// and ShouldClose are already set when it returns.
		/// </summary>
		public class ModelImpl : ObservableBase, IEditorView, IDisposable
		{
			private readonly CommandCompletionPopup _Popup;
			private readonly SmartTerminalSuggestion[] _Suggestions;
			private readonly CommandLineSuggestionCommitter _Committer;
			private readonly StringComparison _Comparison;
			private readonly TerminalCommitTriggers _Triggers;
			/// <summary>
			/// Stays null if the first refilter finds no valid chunk.
			/// </summary>
			SmartTerminalSuggestion[] _FilteredResults;
			SmartTerminalSuggestion _SelectedItem;

			internal ModelImpl(SmartTerminalSuggestion[] suggestions, CommandLineSuggestionCommitter committer, StringComparison comparison, TerminalCommitTriggers triggers)
			{
				_Popup = new CommandCompletionPopup(this);
				_Suggestions = suggestions;
				_Committer = committer;
				_Comparison = comparison;
				_Triggers = triggers;
				RefilterCollection();
			}

			public object Control => _Popup;

			public event Action CloseRequested;

			/// <summary>
			/// True for both a null and an empty result array.
			/// </summary>
			public bool AllFilteredOut => FilteredResults.IsNullOrEmpty();
			public SmartTerminalSuggestion[] FilteredResults
			{
				get => _FilteredResults;
				private set
				{
					_FilteredResults = value;
					OnPropertyChanged(nameof(FilteredResults));
					OnPropertyChanged(nameof(AllFilteredOut));
					_Popup.ScrollSelectionIntoView();
				}
			}

			public SmartTerminalSuggestion SelectedItem
			{
				get => _SelectedItem;
				set
				{
					_SelectedItem = value;
					OnPropertyChanged(nameof(SelectedItem));
					_Popup.ScrollSelectionIntoView();
				}
			}

			public event EventHandler Disposed;
			public void Dispose()
			{
				Disposed?.Invoke(this, EventArgs.Empty);
			}

			public void OnCaretMoved(SourceCoordinates loc)
			{
				int caretOffset;
				if (_Committer.GetEffectiveChunk(out caretOffset) == null)
				{
					// A reason recorded earlier, such as Slash, is not overwritten when the caret
					// later leaves the token.
					if (CloseReason == TerminalPopupCloseReason.Undefined)
						CloseReason = TerminalPopupCloseReason.OutOfBoundMove;
					CloseRequested?.Invoke();
				}
			}

			public TerminalPopupCloseReason CloseReason { get; private set; }

			public CharacterInterceptResult OnCharacterIntercepted(char ch)
			{
				if (ch == '\t')
				{
					CommitSelection();
					// Tab commits and the tab character itself is suppressed. Slash and Return
					// fall through to the default result, which does not set SuppressInput.
					return new CharacterInterceptResult { SuppressInput = true };
				}
				if (ch == '\\' || ch == '/')
				{
					// The session sets this trigger only when the first token is cd.
					if ((_Triggers & TerminalCommitTriggers.Slash) != 0)
						CommitSelection();
					CloseReason = TerminalPopupCloseReason.Slash;
					CloseRequested?.Invoke();
				}
				else if (ch == '\r' || ch == '\n')
				{
					CloseReason = TerminalPopupCloseReason.Return;
					CloseRequested?.Invoke();
				}

				return default;
			}

			public bool OnCompletionKeyIntercepted(LogLevel key)
			{
				var sel = SelectedItem;
				switch(key)
				{
					case LogLevel.Low:
						// Moves up one item, clamped at 0. From index 3 it goes to 2, and from 0
						// it stays at 0. With nothing selected it computes -1 - 1 = -2, which is
						// clamped to 0.
						var index = Math.Max(0, (sel != null ? FilteredResults?.IndexOf(x => x == sel) ?? -1 : -1) - 1);
						var item1 = FilteredResults?.TryGet(index);
						if (item1 != null)
							SelectedItem = item1;
						return true;
					case LogLevel.Normal:
						// Moves down one item. With nothing selected the index is -1 + 1 = 0. The
						// key is consumed (true is returned) even when the selection does not
						// change.
						var index2 = (sel != null ? FilteredResults?.IndexOf(x => x == sel) ?? -1 : -1) + 1;
						var item2 = FilteredResults?.TryGet(index2);
						if (item2 != null)
							SelectedItem = item2;
						return true;
					default:
						return false;
				}
			}

			public void RefilterCollection()
			{
				var chunk = _Committer.GetEffectiveChunk(out var caretOffest);
				if (chunk == null)
				{
					ShouldClose = true;
					CloseReason = TerminalPopupCloseReason.OutOfBoundEdit;
					CloseRequested?.Invoke();
					return;
				}

				// Only the part of the token before the caret is used. For example, token
				// "src/main" with caret offset 6 gives "src/ma"; after the "src/" prefix is
				// stripped, the search text is "ma".
				string searchText = chunk.Value.parsedToken.Substring(0, caretOffest);

				if (_Committer.SubdirPrefix != null && searchText.StartsWith(_Committer.SubdirPrefix))
					searchText = searchText.Substring(_Committer.SubdirPrefix.Length);
				searchText = _Committer.UnescapeToken(searchText);

				IFilterOperation filterOperation = null;
				if(searchText.Contains('*'))
				{
					try
					{
						// Every character but '*' is literal and '*' matches any run, so "*.c"
						// becomes ".*\.c", unanchored.
						var regex = new Regex(Regex.Escape(searchText).Replace(@"\*", ".*"), _Comparison == StringComparison.OrdinalIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
						filterOperation = new RegexFilterOperation(regex);
					}
					catch { }
				}

				if(filterOperation == null)
					filterOperation = new TextFilterOperation(searchText, _Comparison);

				FilteredResults = _Suggestions.Where(r => filterOperation.Matches(r.Text)).ToArray();
				// Prefers the first result that starts with the search text, then any result; the
				// selection is null when nothing matched. With a '*' the prefix check still
				// compares literally.
				SelectedItem = FilteredResults.FirstOrDefault(r => r.Text.StartsWith(searchText, _Comparison)) ?? FilteredResults.FirstOrDefault();
			}

			public bool ShouldClose { get; private set; }

			public void CommitSelection()
			{
				// With nothing selected the popup only closes, and the close reason is left as it
				// was.
				if(SelectedItem != null)
				{
					_Committer.CommitSuggestion(SelectedItem?.Text);
					CloseReason = TerminalPopupCloseReason.Committed;
				}

				CloseRequested?.Invoke();
			}

			public void DismissProgrammatically()
			{
				CloseReason = TerminalPopupCloseReason.Programmatic;
				CloseRequested?.Invoke();
			}

			public class TextFilterOperation : IFilterOperation
			{
				private readonly string _SearchText;
				private readonly StringComparison _Comparison;

				public TextFilterOperation(string searchText, StringComparison comparison)
				{
					this._SearchText = searchText;
					this._Comparison = comparison;
				}

				public bool Matches(string text) => text.IndexOf(_SearchText, _Comparison) != -1;
			}

			public class RegexFilterOperation : IFilterOperation
			{
				private readonly Regex _Regex;

				public RegexFilterOperation(Regex regex)
				{
					_Regex = regex;
				}

				public bool Matches(string text) => _Regex.IsMatch(text);
			}

			public interface IFilterOperation
			{
				bool Matches(string text);
			}
		}
	}
}
