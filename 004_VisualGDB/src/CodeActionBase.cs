using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A code action offered for a span of a document (CreateImplementationAction.TryCreate); the
/// editor offers it while the caret is inside that span.
/// </summary>
public interface CodeActionBase
{
	bool ContainsCoordinates(SourceCoordinates position);
}
