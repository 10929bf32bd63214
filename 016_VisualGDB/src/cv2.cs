using System;

/// <summary>
/// The licence state that the add-in reads at start (AddIn.CheckActivation): the trial's expiry
/// date and whether an activation is to be renewed after an update. Plain stand-in over
/// LicenseExpiry: it holds no licence data of its own and starts no trial; only the activation
/// exchange (LicenseChecker) sets the expiry it reports.
/// </summary>
internal static class cv2
{
	/// <summary>
	/// Set once a broken trial key was repaired in this process; nothing in this build repairs one.
	/// </summary>
	public static bool g;

	/// <summary>
	/// The trial's expiry date; DateTime.MinValue while no trial was granted.
	/// </summary>
	public static DateTime k()
	{
		return LicenseExpiry.ExpirationDate;
	}

	/// <summary>
	/// Whether a licence of an earlier version waits to be activated for this one. Nothing in this
	/// build registers a licence (LicenseManager only holds what the server handed over), so no
	/// renewal is ever pending.
	/// </summary>
	public static bool j()
	{
		return false;
	}

	/// <summary>
	/// Sets the trial's expiry date.
	/// </summary>
	public static void c(DateTime expiration)
	{
		LicenseExpiry.ExpirationDate = expiration;
	}
}
