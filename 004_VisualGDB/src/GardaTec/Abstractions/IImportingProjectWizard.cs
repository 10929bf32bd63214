using ZalmeZa.Documents;

namespace GardaTec.Abstractions
{
	/// <summary>
	/// A project wizard that can also import a folder that holds sources: it tells how well it
	/// recognizes the folder, and the wizard with the best score runs the import (the summary is
	/// handed to it as NewProjectRequest.ImportedLocationSummary).
	/// </summary>
	public interface IImportingProjectWizard
	{
		ImportableLocationSummary AnalyzeImportableDirectory(DocumentPath path);
	}
}
