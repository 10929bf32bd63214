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

	/// <summary>
	/// Starts the command line with this directory first on its PATH.
	/// </summary>
	public RunningProcess Start(LaunchSpec spec, ProcessOptions options)
	{
		var process = ExtractorRunner.CreateProcess(this, spec, out _);
		var result = new RunningProcess(process, options);
		process.Start();
		return result;
	}
}
