namespace BSPEngine
{
	/// <summary>
	/// A project importer plug-in (a DLL in the ProjectImporters folder): turns the project file of
	/// another tool into an imported project. Its Settings are saved with the imported profile and
	/// restored before a re-import.
	/// </summary>
	public interface IExternalProjectImporter
	{
		string UniqueID { get; }

		object Settings { get; set; }

		ImportedExternalProject ImportProject(ProjectImportParameters parameters, IProjectImportService service);
	}
}
