using System;
using ZalmeZa.Documents;
using ZalmeZa.Editor;

/// <summary>
/// One file's tab in an AI editing session (AIEditSession keeps one per edited path): the file's
/// document as the session's host opened it, the step that last changed the file, the undo
/// states before and after that step's edits (to go back, and to tell whether the user edited
/// the file after the AI did), and whether the AI's changes in it are shown or were rejected.
/// </summary>
internal class FileEditState : ObservableBase, IDisposable
{
	readonly SessionBase _Session;
	IUndoStateReference _StateBeforeEdits;
	IUndoStateReference _StateAfterEdits;
	PendingEdit _Edit;
	bool _Detached;

	public readonly DocumentPath Path;

	/// <summary>
	/// The step at which the tab was made (a file that the AI created), or -1 for a tab that
	/// belongs to no step (a file that the session sent); reverting a step drops the tabs made at
	/// or after it.
	/// </summary>
	public readonly int SequentialIndex;

	/// <summary>
	/// The file's document as the session's document host opened it for editing.
	/// </summary>
	public readonly OpenResult Document;

	public FileEditState(SessionBase session, DocumentPath path, IDocumentHost host, int sequentialIndex)
	{
		_Session = session;
		Path = path;
		SequentialIndex = sequentialIndex;
		Document = host?.OpenDocument(path, null);
	}

	public enum SingleFileChangesState
	{
		Unchanged,
		Modified,
		Rejected,
	}

	public SingleFileChangesState State { get; private set; }

	/// <summary>
	/// The step whose edits the tab shows; -1 when it shows none.
	/// </summary>
	public int ChangedAtStep { get; private set; } = -1;

	/// <summary>
	/// Whether the file did not exist before the AI made it.
	/// </summary>
	public bool IsNewFile { get; private set; }

	/// <summary>
	/// The edits that the tab shows until the next step starts; null when there are none.
	/// </summary>
	public PendingEdit Edit => _Edit;

	/// <summary>
	/// Whether the tab has AI changes outstanding.
	/// </summary>
	public bool AreChangesVisible => !_Detached && State == SingleFileChangesState.Modified;

	/// <summary>
	/// Whether the file was edited after the AI's changes were made in it (reverting the step
	/// loses those edits).
	/// </summary>
	public bool WereManualChangesApplied => !_Detached && State == SingleFileChangesState.Modified && _StateAfterEdits?.HasEditsSince == true;

	/// <summary>
	/// Records what a step did to the file: its edits with the undo states before and after
	/// them, or no edit when the step left the file alone (or the session went back before the
	/// first step). False when the tab was detached and takes no more steps.
	/// </summary>
	public bool TryUpdateAITabState(int stepIndex, PendingEdit edit, IUndoStateReference stateBefore, IUndoStateReference stateAfter, bool isNewFile)
	{
		if (_Detached)
			return false;

		if (edit == null)
		{
			_StateBeforeEdits = _StateAfterEdits = null;
			ChangedAtStep = -1;
			IsNewFile = false;
			State = SingleFileChangesState.Unchanged;
		}
		else
		{
			_StateBeforeEdits = stateBefore;
			_StateAfterEdits = stateAfter;
			ChangedAtStep = stepIndex;
			IsNewFile = isNewFile;
			State = SingleFileChangesState.Modified;
		}

		AttachEdit(edit);
		NotifyPropertyChanged(RefreshFlags.State | RefreshFlags.Steps | RefreshFlags.Files);
		return true;
	}

	public void AttachEdit(PendingEdit edit)
	{
		if (ReferenceEquals(_Edit, edit))
			return;
		_Edit = edit;
		OnPropertyChanged(nameof(Edit));
	}

	/// <summary>
	/// Takes back the AI's changes of the file (to the undo state before the step's edits) and
	/// marks them rejected.
	/// </summary>
	public void Reject()
	{
		if (State != SingleFileChangesState.Modified)
			return;
		_StateBeforeEdits?.RevertToState();
		_StateBeforeEdits = _StateAfterEdits = null;
		AttachEdit(null);
		State = SingleFileChangesState.Rejected;
		NotifyPropertyChanged(RefreshFlags.State | RefreshFlags.Files);
	}

	/// <summary>
	/// Raises the changes of the properties that the refreshed parts of the session show.
	/// </summary>
	public void NotifyPropertyChanged(RefreshFlags flags)
	{
		if ((flags & RefreshFlags.State) != 0)
			OnPropertyChanged(nameof(State));
		if ((flags & RefreshFlags.Steps) != 0)
			OnPropertyChanged(nameof(ChangedAtStep));
		if ((flags & (RefreshFlags.State | RefreshFlags.Files)) != 0)
		{
			OnPropertyChanged(nameof(AreChangesVisible));
			OnPropertyChanged(nameof(WereManualChangesApplied));
		}
	}

	public void BringToFront()
	{
		_Session.Host.Editor?.OpenFile(Path, -1, -1, null, true);
	}

	/// <summary>
	/// Whether a session started again from the document can go on with this tab: the tab
	/// still follows the document's file, and the file was not edited after the AI's changes.
	/// </summary>
	public bool CanResumeFromDocument(IDocumentHost document)
	{
		if (_Detached || document == null || !document.IsOpen)
			return false;
		return document.RootPath.Equals(Path) && !WereManualChangesApplied;
	}

	/// <summary>
	/// Drops the tab from the session (the step that made it was reverted): it forgets its
	/// edits and takes no more steps.
	/// </summary>
	public void Detach(int stepIndex)
	{
		if (_Detached)
			return;
		_Detached = true;
		_StateBeforeEdits = _StateAfterEdits = null;
		AttachEdit(null);
		State = SingleFileChangesState.Unchanged;
		NotifyPropertyChanged(RefreshFlags.State | RefreshFlags.Files);
	}

	public void Dispose()
	{
		_Detached = true;
		AttachEdit(null);
	}
}
