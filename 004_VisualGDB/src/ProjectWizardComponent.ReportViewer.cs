public partial interface ProjectWizardComponent
{
	/// <summary>
	/// The IDE's report viewer; null where the host offers none (the command line).
	/// </summary>
	IProjectReportViewer ReportViewer { get; }
}
