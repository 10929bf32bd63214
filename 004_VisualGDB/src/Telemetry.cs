/// <summary>
/// Feature-usage reports of the program. This build sends nothing: each report goes to the
/// diagnostic log only (as TelemetryReporter2 does).
/// </summary>
internal static class Telemetry
{
	/// <summary>
	/// Records that the feature was started successfully.
	/// </summary>
	public static void LogSuccess(string feature)
	{
		Diagnostics2.Log.Info("Feature used: " + feature);
	}

	/// <summary>
	/// Records an event of a feature (a wizard cancelled, a kind of project created).
	/// </summary>
	public static void ReportEvent(string eventName)
	{
		Diagnostics2.Log.Info("Feature event: " + eventName);
	}
}
