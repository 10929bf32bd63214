/// <summary>
/// An editor contract joining text buffer, line provider, change notifier and IDisposable, adding
/// Initialize, Flush, symbol lookup by position and kind, selection access and CharPosition
/// conversion.
/// </summary>
public interface ISourceEditor : EditorContext3, Dravidor.GUI.Portable.AdvancedEditor.ITextBuffer, ILineProvider, System.IDisposable, IChangeNotifier3
{
    void Initialize();
    AnnotationEntry ResolveSymbol(ZalmeZa.Editor.Coordinates.SourceCoordinates position, ItemKind kind, ITrackedObject trackedObject = null);
    void Flush();
    PromptDocumentHandle GetSelection();
    ZalmeZa.Editor.Coordinates.SourceCoordinates ConvertPosition(CharPosition position);
}
