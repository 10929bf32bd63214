using System.Collections.Generic;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The tokenizer of a document's language: it splits each line into tokens whose kinds give their
/// colours, carrying a state from one line to the next (a block that spans lines).
/// </summary>
public interface FormatterState
{
	FormatterState Tokenizer { get; }

	/// <summary>
	/// The tokens of one line, or null for none; state comes in as the previous line left it.
	/// </summary>
	IEnumerable<LineToken> TokenizeLine(TokenizationRequest request, ref TokenizerState state);

	/// <summary>
	/// A request that the tokenizer wants to be filled for each line; null for a plain one.
	/// </summary>
	TokenizationRequest CreateTokenizationRequestTemplate();

	/// <summary>
	/// The text (or the action) that a line break inserted at the position brings with it.
	/// </summary>
	TextOrCallback<IndexedHandler> HandleSmartIndentation(SourceCoordinates position, string lineBreak, CompletionRequest request);
}
