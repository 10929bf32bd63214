using System;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.ExtensibilityLinkage.Editors;

/// <summary>
/// Commits an entry of a C/C++ suggestion list (ParseRequestHandler's symbol lists) and serves as
/// the list's preview generator. The gesture says what the caret followed when the list was made
/// (a preprocessor condition, `new`, `return`, an opening bracket of an argument); an entry that
/// has an insertion text of its own (a replacement that the gesture suggested) is committed with
/// it, any other with its shown text; a function gets its '(' and a class template its "<>" as
/// the settings say.
/// </summary>
public class CompletionCommitHandler : TabKeyHandler, IPreviewGenerator
{
	public enum EditGesture
	{
		None,
		/// <summary>
		/// The condition of `#if` or `#elif`.
		/// </summary>
		BooleanCondition,
		/// <summary>
		/// After `new`.
		/// </summary>
		ObjectCreation,
		/// <summary>
		/// After `return`.
		/// </summary>
		ReturnValue,
		/// <summary>
		/// After `((`, `,(` or `=(`.
		/// </summary>
		DefaultParameter,
	}

	public readonly EditorContext File;
	public readonly CompletionResultSet Suggestions;
	public readonly EditGesture Gesture;

	/// <summary>
	/// When the parse request that made the list was submitted.
	/// </summary>
	public readonly DateTime Timestamp;

	/// <summary>
	/// The list was opened while typing a word, not asked for.
	/// </summary>
	public readonly bool IsDelayed;

	/// <summary>
	/// Where the list was made for.
	/// </summary>
	public readonly SourceCoordinates Position;

	public CompletionCommitHandler(EditorContext file, CompletionResultSet suggestions, EditGesture gesture, DateTime timestamp, bool isDelayed, SourceCoordinates position)
	{
		File = file;
		Suggestions = suggestions;
		Gesture = gesture;
		Timestamp = timestamp;
		IsDelayed = isDelayed;
		Position = position;
	}

	/// <summary>
	/// The entries that a gesture adds in front of the engine's list: the condition of `#if` and
	/// `#elif` is offered `defined(`. Other gestures add none.
	/// </summary>
	public static string[] GetReplacementSuggestions(CompletionResultSet suggestions, EditGesture gesture)
	{
		if (gesture == EditGesture.BooleanCondition)
			return new[] { "defined(" };
		return null;
	}

	protected override void ProcessCharacter(CompletionSession2 session, ILimitBase item, ref bool processed, ref bool handled)
	{
		var text = (item as CompletionItemBase)?.InsertionText;
		var entry = item as CompletionResultSet.CompletionItem;
		char bracket = entry == null ? '\0' : GetBracket(entry.Info.Kind, session.CommitChar);
		// A gesture's replacement ending in '(' (`defined(`) is committed without it and the '(' typed after.
		if (text != null && item.Text.EndsWith("("))
			bracket = '(';
		if ((text == null || text == item.Text) && bracket == '\0')
			return;

		text = text ?? item.Text;
		var end = session.TextBuffer.ReplaceWordAtCaret(text, false, false);
		session.LastCommitStringUsed = text;
		processed = true;
		if (bracket != '\0')
			InsertBracket(session, end, bracket);
	}

	/// <summary>
	/// The bracket that follows a committed function ('(') or template ('<'). The engine's kinds
	/// are clang's cursor kinds (Shell's ErrorCode), which 021's copy of this commit (SymbolCompletionSource.cs) names:
	/// Code8 FunctionDecl, Code21 CXXMethod, Code30 FunctionTemplate, Code31 ClassTemplate.
	/// </summary>
	char GetBracket(ErrorCode kind, char commitChar)
	{
		var settings = File.CodeSense.Host.Settings.CodeCompletion;
		if (kind == ErrorCode.Code8 || kind == ErrorCode.Code30 || kind == ErrorCode.Code21)
			return settings.InsertBracketsAfterFunctionCalls ? '(' : '\0';
		if (settings.AutoInsertTemplateBrackets && (kind == ErrorCode.Code30 || kind == ErrorCode.Code31) && commitChar != '<')
			return '<';
		return '\0';
	}

	/// <summary>
	/// Types the bracket after the committed name, or steps over one already there (also after one
	/// space); a '<' gets its '>' with the caret left between them.
	/// </summary>
	void InsertBracket(CompletionSession2 session, SourceCoordinates end, char bracket)
	{
		try
		{
			var rest = session.TextBuffer.TextInRange(SourceRange.MakeSingleLine(end.Line, end.CharOffset, int.MaxValue), true);
			if (rest.Length >= 1 && rest[0] == bracket)
				session.TextBuffer.Coordinates = end.WithCharOffset(end.CharOffset + 1);
			else if (rest.Length >= 2 && rest[0] == ' ' && rest[1] == bracket)
				session.TextBuffer.Coordinates = end.WithCharOffset(end.CharOffset + 2);
			else
			{
				if (File.CodeSense.Host.Settings.CodeCompletion.InsertSpacesAfterFunctionCalls)
					session.TypeCharacter(' ');
				session.TypeCharacter(bracket);
				if (bracket == '<')
				{
					var caret = session.TextBuffer.Coordinates;
					session.TypeCharacter('>');
					session.TextBuffer.Coordinates = caret;
				}
			}
		}
		catch (Exception e)
		{
			File.Logger.LogException(e, "while trying to suggest a function/method call", ProbeOptions.None);
		}
	}
}
