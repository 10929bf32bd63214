/// <summary>
/// The notifications that an open source editor raises about its document.
/// </summary>
public interface IEditorDocumentEvents
{
}
