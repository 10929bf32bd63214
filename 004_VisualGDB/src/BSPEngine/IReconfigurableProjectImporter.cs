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
	}
}
