/// <summary>
/// Holds caret and selection, moves the caret with a MoveOptions reason, tests for a selection,
/// gives the word range and raises SelectionChanged.
/// </summary>
public interface ISelectionHost
{
    ZalmeZa.Editor.Coordinates.SourceCoordinates CaretPosition { set; get; }

    void MoveTo(ZalmeZa.Editor.Coordinates.SourceCoordinates position, MoveOptions reason);
    ZalmeZa.Editor.Coordinates.SourceRange Selection { get; set; }
    event System.EventHandler<SelectionEventArgs> SelectionChanged;
    bool HasSelection();
    ZalmeZa.Editor.Coordinates.SourceRange GetWordRange();
}
