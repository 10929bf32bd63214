/// <summary>
/// A statement that belongs to an indexed file or list.
/// </summary>
public interface ComponentReference
{
	IItemIndex Owner { get; }
}
