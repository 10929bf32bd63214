/// <summary>
/// Node that can be expanded; nodes with a PersistentID keep their expanded state across reloads.
/// </summary>
public interface ExpandableNode
{
	string PersistentID { get; }
	bool IsExpanded { get; }
	ExpandableNode ParentExpandableNode { get; }
	void SetIsExpandedFromGUIThread(bool value, ItemState modificationType);
}
