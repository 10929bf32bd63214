/// <summary>
/// Tree node whose children are nodes of the common base type TCommonBase.
/// </summary>
public interface ITreeNode<TCommonBase> where TCommonBase : class, ITreeItem
{
	string Name { get; }
	bool IsExpanded { get; }
	bool HasChildren { get; }
}
