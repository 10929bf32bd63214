using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A completion popup that an editor is asked to show: the model that fills it and handles the
/// keys, and the position in the text where it opens.
/// </summary>
public class CompletionPopupRequest
{
	public readonly IEditorView Model;
	public readonly SourceCoordinates Position;

	public CompletionPopupRequest(IEditorView model, SourceCoordinates position)
	{
		Model = model;
		Position = position;
	}
}
