/// <summary>
/// Tree node whose base is always built with CacheScope.Highlight and an optional id.
/// </summary>
public class ScopedRegistry<TCommonBase>
	: HighlightableTreeNode<TCommonBase, CacheScope>
	where TCommonBase : class, ITreeItem
{
	public ScopedRegistry(string id = null)
		: base(CacheScope.Highlight, id)
	{
	}
}
