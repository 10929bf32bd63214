/// <summary>
/// The undo context that the editor hands its source file extension with a text change
/// (IUndoContextProvider.GetUndoContext): set while the editor runs a reformatting action, null
/// for typing.
/// </summary>
public interface SourceChange
{
}
