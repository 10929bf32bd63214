using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.GUI.Portable.SmartTextEditors;
using Dravidor.GUI.WPF.SmartTextEditors;

/// <summary>
/// Completes the project's variables in the path boxes of the property pages
/// (ModelTransformerKeys.DefaultCompletionProvider): typing "$(" lists the variables of the
/// project, and the chosen one replaces the reference typed so far with $(Name).
/// </summary>
internal class PathCompletionProvider : IBasicCompletionProvider
{
	readonly BuildLogSink _Variables;

	public PathCompletionProvider(BuildLogSink variables)
	{
		_Variables = variables;
	}

	/// <summary>
	/// The session starts only when the typed '(' follows a '$'; the cursor is then moved back to
	/// the '$', where the inserted reference starts.
	/// </summary>
	public IBasicCompletionSession TryStartCompletionSession(ICompletionProviderContext context, string text, ref int cursorPosition, char typedChar)
	{
		if (typedChar != '(' || text == null || cursorPosition < 2 || cursorPosition > text.Length || text[cursorPosition - 2] != '$' || text[cursorPosition - 1] != '(')
			return null;

		var suggestions = _Variables.BuiltinSubstitutionVariables
			.OrderBy(kv => kv.Key, StringComparer.InvariantCultureIgnoreCase)
			.Select(kv => (BasicCompletionSuggestion)new VariableCompletionSuggestion(kv))
			.ToList();
		if (suggestions.Count == 0)
			return null;

		cursorPosition -= 2;
		return new VariableSession(suggestions, cursorPosition);
	}

	class VariableSession : IBasicCompletionSession
	{
		readonly List<BasicCompletionSuggestion> _Suggestions;
		readonly int _Anchor;

		public VariableSession(List<BasicCompletionSuggestion> suggestions, int anchor)
		{
			_Suggestions = suggestions;
			_Anchor = anchor;
		}

		public string EmptyText => "No variables match the entered name";

		public BasicCompletionSuggestion[] FilteredSuggestions { get; private set; }

		public void Cancel()
		{
		}

		/// <summary>
		/// Filters by the name typed after "$(" (names that start with it first, then names that
		/// contain it); the session ends when the "$(" is gone, the cursor leaves the reference,
		/// or the reference is closed with ')'.
		/// </summary>
		public SuggestionFilteringResult UpdateItems(string entireTextBoxText, int cursorPosition, PortableTextChangedEventArgs textChanges)
		{
			string text = entireTextBoxText ?? "";
			if (cursorPosition < _Anchor + 2 || cursorPosition > text.Length || string.CompareOrdinal(text, _Anchor, "$(", 0, 2) != 0)
				return new SuggestionFilteringResult { Action = CompletionSessionAction.Cancel };

			string typed = text.Substring(_Anchor + 2, cursorPosition - _Anchor - 2);
			if (typed.Contains(")"))
				return new SuggestionFilteringResult { Action = CompletionSessionAction.Cancel };

			var starting = _Suggestions.Where(s => s.DisplayText.StartsWith(typed, StringComparison.InvariantCultureIgnoreCase)).ToList();
			var containing = _Suggestions.Where(s => !starting.Contains(s) && s.DisplayText.IndexOf(typed, StringComparison.InvariantCultureIgnoreCase) != -1);
			var filtered = starting.Concat(containing).ToArray();
			FilteredSuggestions = filtered.Length == 0 ? null : filtered;
			return new SuggestionFilteringResult { IsSolidMatch = starting.Count > 0, Index = 0 };
		}

		/// <summary>
		/// Replaces "$(" and the name typed after it (with a closing ')' when there is one right
		/// after the cursor) by the chosen $(Name), and puts the cursor after it.
		/// </summary>
		public void Commit(ref string entireTextBoxText, ref int cursorPosition, BasicCompletionSuggestion selectedResult, char commitChar)
		{
			string text = entireTextBoxText ?? "";
			if (selectedResult?.RawValue == null || _Anchor > text.Length)
				return;
			int end = Math.Max(_Anchor, Math.Min(cursorPosition, text.Length));
			if (end < text.Length && text[end] == ')')
				end++;
			entireTextBoxText = text.Substring(0, _Anchor) + selectedResult.RawValue + text.Substring(end);
			cursorPosition = _Anchor + selectedResult.RawValue.Length;
		}
	}
}
