using System.Collections.Generic;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;

/// <summary>
/// The checkpoints of the documents that an AI session's IDE-control steps changed besides the
/// step's own edits (ProjectSnapshot2 hands the log to the debugger's reply processing). Each
/// document keeps the checkpoint taken before its first change, so Reset (AIEditSession's revert
/// of the last step) puts every recorded document back to that state, the latest recorded first,
/// and empties the log.
/// </summary>
public class CheckpointLog
{
	readonly List<KeyValuePair<DocumentPath, StructurallyEditableDocumentCheckpoint>> _Checkpoints = new List<KeyValuePair<DocumentPath, StructurallyEditableDocumentCheckpoint>>();

	/// <summary>
	/// Records the document's state before a change; a later checkpoint of a document already in
	/// the log is ignored, since resetting goes back to the first.
	/// </summary>
	public void Record(DocumentPath path, StructurallyEditableDocumentCheckpoint checkpoint)
	{
		foreach (var kv in _Checkpoints)
			if (kv.Key.Equals(path))
				return;
		_Checkpoints.Add(new KeyValuePair<DocumentPath, StructurallyEditableDocumentCheckpoint>(path, checkpoint));
	}

	public void Reset()
	{
		for (int i = _Checkpoints.Count - 1; i >= 0; i--)
			_Checkpoints[i].Value.UndoState?.RevertToState();
		_Checkpoints.Clear();
	}
}
