using ZalmeZa.Editor.Coordinates;

/// <summary>
/// A go-to request from the editor: the position it was made at, the command that made it and the
/// caller's progress sink (null when nobody waits on it). Requests also implement
/// IPositionProvider, which the providers use to turn token offsets into positions.
/// </summary>
public interface IGoToRequest
{
    SourceCoordinates Position { get; }

    CommandKind Context { get; }

    GoToResult Result { get; }

    string GetWordAtCursor();
}
