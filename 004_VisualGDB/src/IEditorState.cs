/// <summary>
/// Reports context and read-only state, maps positions to offsets, describes ranges, takes
/// DocumentRun submissions and raises Notified with ChangeInfo.
/// </summary>
public interface IEditorState
{
    DocumentContext Context { get; }
    bool IsReadOnly { get; }

    int Offset(int position);
    string Describe(ZalmeZa.Editor.Coordinates.SourceRange range);
    int Count { get; }
    event System.Action<ChangeInfo> Notified;
    void Submit(DocumentRun run);
}
