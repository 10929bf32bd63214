/// <summary>
/// A code action that follows the edits of its document: each edit either leaves it where it was,
/// moves it (with the span it now marks in the output) or drops it.
/// </summary>
public interface IEditAwareAction
{
	ActionStatus UpdateForEdit(ISourceDocument document, ChangeInfo change, out ActionOutput result);
}
