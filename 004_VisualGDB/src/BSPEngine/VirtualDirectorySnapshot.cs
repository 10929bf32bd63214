namespace BSPEngine
{
	/// <summary>
	/// The folder tree of an imported project as it was imported (kept in the project's
	/// ImportedProjectProfile), its files relative to the project directory, so that a re-import
	/// can tell which groups and files it added or dropped.
	/// </summary>
	public class VirtualDirectorySnapshot
	{
		public string Name;
		public VirtualFileSnapshot[] Files;
		public VirtualDirectorySnapshot[] Subdirectories;
	}
}
