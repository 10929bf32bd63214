namespace ZalmeZa.EmbeddedDevelopment
{
	/// <summary>
	/// Finds the target (executable or library) of the loaded projects that builds a source file;
	/// the IDE hands it to the views that show source locations.
	/// </summary>
	public interface ITargetLocatorService
	{
		/// <summary>
		/// Null when no known target builds the file.
		/// </summary>
		TargetWithIcon GetTargetOfSourceFile(string file);
	}
}
