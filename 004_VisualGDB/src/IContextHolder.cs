/// <summary>
/// Exposes a tag and an owner, can be reset, and binds to an operation over tree items.
/// </summary>
public interface IContextHolder<TCommonBase> where TCommonBase: class, ITreeItem
{
	object Tag { get; }
	object Owner { get; }
	void Reset();
	void Bind(IBaseOperation<TCommonBase> q);
}
