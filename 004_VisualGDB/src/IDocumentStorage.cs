/// <summary>
/// The text of an editor document and its edit notifications.
/// </summary>
public interface IDocumentStorage
{
	EditorEvent<TextBuffer, EditorEventArgs> DocumentEdited { get; }
}
