using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The language behind an editor document (its tokenizer and smart actions).
/// </summary>
public interface CompletionBase
{
	/// <summary>
	/// A click with modifier keys held; the language sets args.Handled when it acted on it.
	/// </summary>
	void HandleClickWithModifiers(ClickArgs args);

	/// <summary>
	/// The word at the position as the language sees it, or SourceRange.Invalid to leave it to
	/// the lexer (EditorTextExtensions.GetWordRange).
	/// </summary>
	SourceRange GetWordExtents(SourceCoordinates position, RangeOptions options);
}
