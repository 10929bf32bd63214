/// <summary>
/// A file or list that owns indexed statements (the Owner of a ComponentReference).
/// </summary>
public interface IItemIndex
{
}
