/// <summary>
/// What a change notification of an editor view covers; e: the lines shown (their number, order
/// or content), so the view lays them out again.
/// </summary>
public enum ViewChangeKind
{
	e,
}
