/// <summary>
/// The decorations that an open source editor shows over its text.
/// </summary>
public interface IEditorDecorations
{
}
