namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// One local directory and the directory GDB and the build see in its place.
	/// </summary>
	public class SourceDirMappingEntry
	{
		public enum MappingSource
		{
			User,
			Toolchain,
			SourceCache,
		}

		public string LocalDir;
		public string RemoteDir;
		/// <summary>
		/// Entries added by the toolchain or the source cache are rebuilt on load; User entries
		/// are the ones the user edits.
		/// </summary>
		public MappingSource Source;
	}
}
