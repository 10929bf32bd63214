/*
 * A completion session over a fixed suggestion list. UpdateItems filters against the whole text
 * box text and puts prefix matches ahead of case-insensitive substring matches. Commit replaces
 * the entire text with the chosen suggestion's RawValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Dravidor.GUI.WPF.SmartTextEditors;

namespace Dravidor.GUI.Portable.SmartTextEditors
{
	public class BasicCompletionSession : ObservableBase, IBasicCompletionSession
	{
		public string EmptyText => "No symbols match the entered name";

		public BasicCompletionSession(List<BasicCompletionSuggestion> list)
		{
			_Suggestions = list;
		}

		public BasicCompletionSuggestion[] FilteredSuggestions
		{
			get => _FilteredSuggestions;
			// An empty array is stored as null, so consumers get null rather than an empty array
			// when nothing matches.
			set
			{
				if (value != null && value.Length == 0)
					value = null;

				_FilteredSuggestions = value;
				OnPropertyChanged(nameof(FilteredSuggestions));
			}
		}


		public void Cancel()
		{
		}

		/// <summary>
		/// Replaces the whole text rather than inserting at the cursor, then moves the cursor to
		/// the end. commitChar is ignored, and a null RawValue leaves both the text and the cursor
		/// unchanged.
		/// </summary>
		public void Commit(ref string entireTextboxText, ref int cursorPosition, BasicCompletionSuggestion selectedResult, char commitChar)
		{
			if (selectedResult.RawValue != null)
			{
				entireTextboxText = selectedResult.RawValue;
				cursorPosition = entireTextboxText.Length;
			}
		}

		private BasicCompletionSuggestion[] _FilteredSuggestions;
		private List<BasicCompletionSuggestion> _Suggestions;

		public SuggestionFilteringResult UpdateItems(string entireTextBoxText, int cursorPosition, PortableTextChangedEventArgs textChanges)
		{
			// Empty text shows the full list unfiltered, with a default result.
			if (string.IsNullOrEmpty(entireTextBoxText) || _Suggestions == null)
			{
				FilteredSuggestions = _Suggestions?.ToArray();
				return new SuggestionFilteringResult();
			}
			var priority = new List<BasicCompletionSuggestion>();
			var others = new List<BasicCompletionSuggestion>();

			foreach (var s in _Suggestions)
			{
				var raw = s.RawValue ?? "";
				var display = s.DisplayText ?? "";

				// The prefix test uses StartsWith without a comparison argument, which is
				// case-sensitive, while the fallback ignores case. Example: for "ma", "main" is a
				// priority match, and "Main" and "format" land in others.
				if (raw.StartsWith(entireTextBoxText) || display.StartsWith(entireTextBoxText))
					priority.Add(s);
				else if (raw.IndexOf(entireTextBoxText, StringComparison.InvariantCultureIgnoreCase) != -1 || display.IndexOf(entireTextBoxText, StringComparison.InvariantCultureIgnoreCase) != -1)
					others.Add(s);
			}

			FilteredSuggestions = priority.Concat(others).ToArray();
			// IsSolidMatch is true when at least one prefix match exists; Index 0 points at the
			// first, which is a priority item in that case.
			return new SuggestionFilteringResult() { IsSolidMatch = priority.Count > 0, Index = 0 };
		}
	}
}
