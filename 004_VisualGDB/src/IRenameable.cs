/// <summary>
/// A folder level of a lazily loaded source tree, as its child resolver sees it.
/// </summary>
public interface IRenameable
{
}
