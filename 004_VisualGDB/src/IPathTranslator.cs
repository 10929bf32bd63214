/// <summary>
/// Contract that maps a path and a build log source to an IConfigReader, and exposes an integer
/// priority.
/// </summary>
public interface IPathTranslator
{
	int Priority { get; }
	IConfigReader Translate(string path, IBuildLogSource logSource);
}
