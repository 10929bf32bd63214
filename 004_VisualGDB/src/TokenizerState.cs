/// <summary>
/// What a tokenizer carries from one line to the next; null is the state at the start of the text.
/// </summary>
public interface TokenizerState
{
	bool IsSameState(TokenizerState other);
}
