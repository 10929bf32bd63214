namespace ZalmeZa.Debugging.FallbackDocuments
{
	/// <summary>
	/// A local file that may be the source file the debugger could not map: same file name,
	/// found under the project's directories.
	/// </summary>
	public class SourceMatch
	{
		public readonly string Path;

		public SourceMatch(string path)
		{
			Path = path;
		}

		public override string ToString() => Path;
	}
}
