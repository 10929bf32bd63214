/// <summary>
/// What an analyzed expression hands back to the editor (EditorContracts.IEditorHost.State): the
/// evaluation context of the expression at its declaration's scope (ParseRequestHandler.Analyze
/// builds it). Its users only pass it on.
/// </summary>
public interface IEditorHostState
{
}
