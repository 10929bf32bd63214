using System;

/// <summary>
/// Records the product events that the package reports (a feature turned on, a problem the user
/// asked about). Nothing is sent anywhere: each event goes to the diagnostic log only.
/// </summary>
public static class TelemetryReporter2
{
	public enum TelemetryEvent
	{
		MissingVCPPTools,
		MefCacheIssues,
		ChangeReviewPerBlockEnabled,
		ChangeReviewPerOperationEnabled,
	}

	public static void Report(TelemetryEvent evt)
	{
		Diagnostics2.Log.Info("Event: " + evt);
	}
}
