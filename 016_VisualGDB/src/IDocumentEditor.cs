/// <summary>
/// The editor of an open document as DebugIntegration.GetDocumentView finds it (the pane's editor
/// interface); no file calls a member through it, so it declares none.
/// </summary>
public interface IDocumentEditor
{
}
