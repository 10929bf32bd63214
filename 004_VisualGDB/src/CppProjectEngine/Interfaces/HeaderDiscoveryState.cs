namespace CppProjectEngine.Interfaces
{
	/// <summary>
	/// The progress of header discovery for one source file, as the missing-header bar shows it.
	/// CurrentFileIndex is the entry of Files being searched for (in CurrentDirectory), or negative
	/// once the search has finished; FoundDirectories are the include directories found so far.
	/// </summary>
	public class HeaderDiscoveryState
	{
		public FileRecord[] Files;
		public int CurrentFileIndex;
		public string CurrentDirectory;
		public string[] FoundDirectories;

		/// <summary>
		/// A header that an #include names; ResolvedPath is empty while it is not found. Records
		/// compare by value: the bar replaces a listed file only when its record changed.
		/// </summary>
		public struct FileRecord
		{
			public string Name;
			public string ResolvedPath;
			public string IncludingFile;
			public int IncludingLine;
		}
	}
}
