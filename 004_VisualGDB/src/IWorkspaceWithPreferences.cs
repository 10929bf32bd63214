/// <summary>
/// An open solution (IProjectServiceHostFeatures.Solution) that keeps preferences of its own:
/// LoadPreferences gives the stored object of type T for it, whose ItemChanged reports it being
/// reloaded or replaced.
/// </summary>
public interface IWorkspaceWithPreferences
{
	IEntityContainer<T> LoadPreferences<T>() where T : class, new();
}
