using System;

/// <summary>
/// The activation state (a registered licence or a trial) as the add-in and the debug engine
/// check it, through TelemetryEvents.q. It keeps no state of its own: the licence is
/// LicenseManager's and the trial LicenseExpiry's, and only the activation exchange
/// (LicenseChecker) sets either.
/// </summary>
internal class TelemetryEvents
{
	public static readonly TelemetryEvents q = new TelemetryEvents();

	/// <summary>
	/// Whether a licence is registered.
	/// </summary>
	public bool r()
	{
		return LicenseManager.Instance.IsRegistered;
	}

	/// <summary>
	/// Runs the activation exchange. key is its message for the user (first character 'i' or 'e',
	/// null when no key is stored) and days the trial days that the server granted (0 when none).
	/// The add-in passes no reply data.
	/// </summary>
	public void o(out string key, out int days, byte[] reply)
	{
		key = new LicenseChecker().CheckLicense();
		days = LicenseExpiry.IsTrialValid ? (int)Math.Ceiling((LicenseExpiry.ExpirationDate - DateTime.Now).TotalDays) : 0;
	}

	/// <summary>
	/// Without data, reloads the licence that the last activation saved; with data, takes the
	/// licence data of an activation reply (which LicenseManager refuses to accept unverified).
	/// </summary>
	public void h(byte[] data)
	{
		if (data == null)
			LicenseManager.Instance.a1();
		else
			LicenseManager.Instance.z(data);
	}
}
