namespace BSPEngine
{
	/// <summary>
	/// A project importer that regenerates its project with outside tools; the locations of the
	/// tools are kept in the importer's settings key, under its UniqueID.
	/// </summary>
	public interface IReconfigurableProjectImporter
	{
		string UniqueID { get; }

		ProjectReconfigurationTool[] ReconfigurationTools { get; }

		/// <summary>
		/// The outside program that makes, regenerates or edits (context.Reason) the configuration
		/// project context.ProjectFile, given the locations of the ReconfigurationTools by ID; null
		/// when nothing needs to run.
		/// </summary>
		ReconfigurationToolInvocation? GetReconfigurationToolInvocation(ProjectReconfigurationContext context, System.Collections.Generic.Dictionary<string, string> toolLocations);
	}
}
