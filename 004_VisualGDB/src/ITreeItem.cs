/// <summary>
/// Node of a presentable tree: it knows its depth, whether a filter hides it, the session it is
/// shown in, and its children.
/// </summary>
public interface ITreeItem
{
	string Name { get; }

	int Depth { get; set; }

	/// <summary>
	/// Set while the filters hide the node.
	/// </summary>
	bool FilterMatched { get; set; }

	void SetOwner(IWatchSession2 context);

	/// <summary>
	/// Null when the children are not loaded and forceLoadingChildren is false.
	/// </summary>
	ITreeItem[] GetChildren(bool forceLoadingChildren);
}
