/// <summary>
/// Exposes an enabled flag, a per-line check, and a mapping from source coordinates to a line
/// status.
/// </summary>
public interface ICoordinateMapper
{
    bool IsEnabled { get; }
    bool TryGetLine(int line);
    LineStatus MapToPosition(ZalmeZa.Editor.Coordinates.SourceCoordinates coordinates);
}
