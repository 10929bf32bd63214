namespace VisualGDB.Wizard.Common
{
	/// <summary>
	/// How a wizard brings existing sources into the new project: as a source tree kept where it
	/// is, or migrated into the project directory.
	/// </summary>
	public enum ProjectImportType
	{
		ImportAsSourceTree,
		MigrateAsAdvancedWizard,
	}
}
