using GardaTec;

/// <summary>
/// A document the IDE shows in a tab of its own (a settings editor, a snippet): its control,
/// title and unsaved state.
/// </summary>
public interface IBuildable : System.IDisposable
{
	string Title { get; }

	object EmbeddedPresenter { get; }

	bool IsUnsaved { get; }

	event SenderEventHandler2<IBuildable> IsUnsavedChanged;

	void Save();

	void OnFocusStateChanged(FocusState focusState);
}
