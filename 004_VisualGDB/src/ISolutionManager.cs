/// <summary>
/// The solution open in the IDE, as the portable code reaches it (ProjectWizardComponent.SolutionManager):
/// finding the project of a project file, reloading a project after its settings changed on disk,
/// and opening a document in the editor.
/// </summary>
public interface ISolutionManager
{
	/// <summary>
	/// The project of the solution whose project file is projectPath; null when the solution has none.
	/// </summary>
	IProjectInfo FindAssociatedVisualGDBProject(string projectPath);

	/// <summary>
	/// Saves the project and loads it again from its file, so settings written to disk take effect.
	/// </summary>
	void ReloadProject(string projectPath);

	/// <summary>
	/// Shows the document, opening it when needed; line and column are 0-based, -1 keeps the caret
	/// where it is.
	/// </summary>
	void ViewOrOpenDocument(string path, int line, int column, ReparseRequestKind reparse);

	/// <summary>
	/// The projects of the solution; unloaded ones only when includeUnloaded is set.
	/// </summary>
	BuildTarget3[] GetProjects(bool includeUnloaded);

	/// <summary>
	/// The locators of the reports (profiling, tracing) that the active project's kind offers.
	/// </summary>
	VisualGDB.Backend.IProjectReportLocator[] ActiveProjectReportLocators { get; }

	/// <summary>
	/// The solution file's full path; null when no solution is open.
	/// </summary>
	string SolutionFilePath { get; }
}
