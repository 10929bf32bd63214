/// <summary>
/// What an edit of the document did to a code action (IEditAwareAction.UpdateForEdit).
/// </summary>
public enum ActionStatus
{
	/// <summary>
	/// The edit broke the code the action was offered for: the action is dropped.
	/// </summary>
	a,
	/// <summary>
	/// The action was moved with the text; ActionOutput holds the span it now marks.
	/// </summary>
	c,
	/// <summary>
	/// The edit came after the action's span and left it as it was.
	/// </summary>
	e
}
