using System;

/// <summary>
/// The debug engine's licence check (breakpoints, memory views, session start): it passes only
/// while a licence is registered or a trial that the activation server started runs; otherwise
/// the operation is cancelled.
/// </summary>
internal static class TelemetryReporter
{
	public static void a(TelemetryEvents state)
	{
		if (!state.r() && !LicenseExpiry.IsTrialValid)
			throw new OperationCanceledException("No licence is registered and no trial is active");
	}
}
