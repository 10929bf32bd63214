/// <summary>
/// Turns a path printed by a build tool into a path on this machine.
/// </summary>
public interface IPathResolver
{
	string Locate(string path);
}
