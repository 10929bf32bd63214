/// <summary>
/// The language behind an editor document (its tokenizer and smart actions).
/// </summary>
public interface CompletionBase
{
	/// <summary>
	/// A click with modifier keys held; the language sets args.Handled when it acted on it.
	/// </summary>
	void HandleClickWithModifiers(ClickArgs args);
}
