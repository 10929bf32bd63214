namespace VisualGDBExtensibility
{
	/// <summary>
	/// Brings the source list of a makefile up to date with the project's sources
	/// (MakefileSynchronizer).
	/// </summary>
	public interface IMakeFileUpdater
	{
		/// <summary>
		/// The makefile that it updates: a rooted path, or a name that is looked up through the
		/// project; null or empty for the project's own makefile.
		/// </summary>
		string MakeFileName { get; }

		/// <summary>
		/// Whether source paths go through PerformPathSubstitution before they are written.
		/// </summary>
		bool PerformsPathSubstitution { get; }

		/// <summary>
		/// The path to write for a source file; null to write it as it is.
		/// </summary>
		string PerformPathSubstitution(string path);
	}
}
