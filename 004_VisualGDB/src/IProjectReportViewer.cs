/// <summary>
/// The IDE's viewer of the project's reports (profiling, tracing): opens a report that a session
/// has written, bringing its window to the front when activate is set.
/// </summary>
public interface IProjectReportViewer
{
	void OpenReport(VisualGDB.Backend.ProjectReportFileInfo report, bool activate);
}
