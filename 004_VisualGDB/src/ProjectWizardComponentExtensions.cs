/// <summary>
/// What every host of AppHost.ActionRunner answers alike.
/// </summary>
public static class ProjectWizardComponentExtensions
{
	/// <summary>
	/// Whether errors met during the last operation wait to be shown (ErrorReporter.QueueReport).
	/// </summary>
	public static bool HasPendingErrorReports(this ProjectWizardComponent runner) => ErrorReporter.HasPendingReports;
}
