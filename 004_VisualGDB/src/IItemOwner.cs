/// <summary>
/// An object of the project model that owns source items (a target, a resource directory); the
/// items keep it as their Owner.
/// </summary>
public interface IItemOwner
{
}
