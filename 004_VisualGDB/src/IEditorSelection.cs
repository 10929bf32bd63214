/// <summary>
/// The selection of an open source editor.
/// </summary>
public interface IEditorSelection
{
}
