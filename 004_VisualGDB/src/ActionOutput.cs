/// <summary>
/// What IEditAwareAction.UpdateForEdit hands back with ActionStatus.c: the span the action marks
/// after the edit.
/// </summary>
public struct ActionOutput
{
	public ActionError a;
}
