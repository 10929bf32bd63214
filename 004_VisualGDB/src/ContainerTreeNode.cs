/// <summary>
/// Exposes the base node's protected, lazily loaded children list publicly as ChildNodes.
/// </summary>
public class ContainerTreeNode<TCommonBase> : TreeNodeBase3<TCommonBase> where TCommonBase : class, ITreeItem
{
	public IObservableList<TCommonBase> ChildNodes => Children;

	public ContainerTreeNode(string name = null) : base(name)
	{
	}
}
