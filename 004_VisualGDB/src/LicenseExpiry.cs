using System;

/// <summary>
/// The trial period that the activation server granted in this process. It starts out expired:
/// no trial is assumed without the server.
/// </summary>
internal static class LicenseExpiry
{
	public static DateTime ExpirationDate = DateTime.MinValue;

	public static bool IsTrialValid => DateTime.Now < ExpirationDate;

	/// <summary>
	/// Called when the server reports the trial as over.
	/// </summary>
	public static void MarkExpired()
	{
		ExpirationDate = DateTime.MinValue;
	}

	/// <summary>
	/// Only a trial that the server started lets the user switch between editions.
	/// </summary>
	public static bool CanSwitchToStandardEdition => IsTrialValid;

	public static string TrialStatusText => IsTrialValid
		? string.Format("Trial version, expires on {0:d}", ExpirationDate)
		: "Trial period has expired";
}
