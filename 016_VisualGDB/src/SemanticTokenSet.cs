using ZalmeZa.Editor.Coordinates;

/// <summary>
/// The code-completion result of a parse (the engine's completion providers and the CMake and
/// makefile completion sources): it builds the completion list for a position of the buffer.
/// </summary>
public interface SemanticTokenSet
{
	CompletionResult GetResult(TextDocument2 document, SourceCoordinates location);
}
