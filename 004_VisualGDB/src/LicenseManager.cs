using System.Collections.Generic;

/// <summary>
/// The licence of this process. It holds a licence only after the activation exchange
/// (LicenseChecker) has handed one over; nothing that is stored on this machine, such as the
/// RegistrationKey value that /setkey: writes, counts as a licence by itself.
/// </summary>
internal class LicenseManager
{
	public static readonly LicenseManager Instance = new LicenseManager();

	readonly object _Lock = new object();
	HashSet<EditionChecker.Edition> _Features;

	public bool IsRegistered
	{
		get
		{
			lock (_Lock)
				return _Features != null;
		}
	}

	public bool HasFeature(EditionChecker.Edition feature)
	{
		lock (_Lock)
			return _Features != null && _Features.Contains(feature);
	}
}
