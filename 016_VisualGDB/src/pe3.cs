using System;

/// <summary>
/// The trial reminder that the add-in shows at start on the last day of a trial. Plain stand-in
/// over LicenseExpiry: only a trial that the activation server started counts, and the reminder
/// is the trial's status line.
/// </summary>
internal static class pe3
{
	/// <summary>
	/// Whether a trial runs (no licence is registered and the trial has not expired).
	/// </summary>
	public static bool l()
	{
		return !LicenseManager.Instance.IsRegistered && LicenseExpiry.IsTrialValid;
	}

	/// <summary>
	/// Whether at most one day of the trial is left.
	/// </summary>
	public static bool c()
	{
		return (LicenseExpiry.ExpirationDate - DateTime.Now).TotalDays <= 1;
	}

	/// <summary>
	/// Tells the user when the trial ends.
	/// </summary>
	public static void j()
	{
		MessageDisplay.ShowMessage("w" + LicenseExpiry.TrialStatusText);
	}
}
