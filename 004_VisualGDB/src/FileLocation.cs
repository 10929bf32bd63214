/// <summary>
/// The file that a project tree node stands for, as the editor opens it.
/// </summary>
public class FileLocation
{
	public readonly string Path;

	public FileLocation(string path)
	{
		Path = path;
	}

	public bool HasPath => !string.IsNullOrEmpty(Path);

	public override string ToString() => Path;
}
