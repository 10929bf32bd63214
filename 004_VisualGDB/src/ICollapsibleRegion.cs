/// <summary>
/// A region of a document that a view can fold: while folded, the view shows Placeholder in place
/// of its text. The source of a change is left out of the notification about it.
/// </summary>
public interface ICollapsibleRegion
{
	bool IsCollapsed { get; }

	TokenMark Placeholder { get; }

	void SetIsCollapsedWithNotification(bool collapsed, ICollapseChangeSource source);
}
