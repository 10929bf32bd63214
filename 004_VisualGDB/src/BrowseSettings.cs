/// <summary>
/// The path of a project tree node: a file or folder path, or a pseudo-URL such as
/// "vfilter://target/Sources" for nodes that stand for no file.
/// </summary>
public struct BrowseSettings
{
	public readonly string Path;

	public BrowseSettings(string path)
	{
		Path = path;
	}

	/// <summary>
	/// The last segment of the path (a trailing slash is ignored).
	/// </summary>
	public string Name
	{
		get
		{
			if (Path == null)
				return null;
			string path = Path.TrimEnd('/', '\\');
			int pos = path.LastIndexOfAny(new[] { '/', '\\' });
			return pos == -1 ? path : path.Substring(pos + 1);
		}
	}

	public FileLocation GetLocation() => new FileLocation(Path);

	public override string ToString() => Path;
}
