using System;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.ExtensibilityLinkage.Editors;

/// <summary>
/// Commits an entry of a C/C++ suggestion list (ParseRequestHandler's symbol lists) and serves as
/// the list's preview generator. The gesture says what the caret followed when the list was made
/// (a preprocessor condition, `new`, `return`, an opening bracket of an argument); an entry that
/// has an insertion text of its own (a replacement that the gesture suggested) is committed with
/// it, any other with its shown text.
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
		if (text == null || text == item.Text)
			return;

		session.TextBuffer.ReplaceWordAtCaret(text, false, false);
		session.LastCommitStringUsed = text;
		processed = true;
	}
}
