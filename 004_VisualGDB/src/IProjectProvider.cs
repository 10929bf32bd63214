/// <summary>
/// Gives the actions of a host the project that they work on; provided by the IDE package.
/// </summary>
public interface IProjectProvider
{
}
