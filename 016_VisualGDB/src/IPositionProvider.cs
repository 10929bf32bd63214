using ZalmeZa.Editor.Coordinates;

/// <summary>
/// Turns a character offset into the text of a buffer or view into a line and column.
/// </summary>
public interface IPositionProvider
{
    SourceCoordinates GetCoordinates(int offset);
}
