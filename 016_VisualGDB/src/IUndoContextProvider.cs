/// <summary>
/// An editor that groups the edits of a reformatting action: inside one it hands out the undo
/// context that the source file extension gets with each change (ISourceFile.RequestCompletion),
/// so the extension can tell its own reformatting from typing; outside one it gives null.
/// </summary>
public interface IUndoContextProvider
{
	SourceChange GetUndoContext();
}
