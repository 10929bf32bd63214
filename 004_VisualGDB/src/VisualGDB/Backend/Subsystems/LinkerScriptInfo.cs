namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// The linker script a project links with, and the directories its INCLUDE statements are
	/// searched in; the default value stands for an unknown script.
	/// </summary>
	public struct LinkerScriptInfo
	{
		public string Path;
		/// <summary>
		/// May be null: included files are then looked up beside the script only.
		/// </summary>
		public string[] SearchPath;

		public LinkerScriptInfo(string path, string[] searchPath)
		{
			Path = path;
			SearchPath = searchPath;
		}

		/// <summary>
		/// False for the default value and for a script without a path.
		/// </summary>
		public bool IsValid => !string.IsNullOrEmpty(Path);
	}
}
