/// <summary>
/// The directory of the helper programs that come with the core; the commands that the vendor tool
/// managers start find them on their PATH.
/// </summary>
public class ExtractorDirectory
{
	public readonly string Path;

	public ExtractorDirectory(string path = null)
	{
		Path = path;
	}
}
