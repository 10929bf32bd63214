using System;
using System.Collections.Generic;
using System.IO;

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
	LicenseKey _Key;
	byte[] _Data;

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

	/// <summary>
	/// The registered key (owner, details, seat count); null while nothing is registered.
	/// </summary>
	public LicenseKey Key
	{
		get
		{
			lock (_Lock)
				return _Key;
		}
	}

	public string EditionName => Key?.EditionName;

	/// <summary>
	/// The line that names the licence holder at the top of a GDB session's log; null while nothing
	/// is registered.
	/// </summary>
	public string LicenseLine => Key == null ? null : "Licensed to " + Key.Owner;

	/// <summary>
	/// Throws while no licence is registered.
	/// </summary>
	public uint EditionId => (Key ?? throw new InvalidOperationException("No licence is registered")).EditionId;

	public bool HasSupport => Key?.HasSupport ?? false;

	public bool ShowLicenseNotice => Key?.ShowLicenseNotice ?? false;

	/// <summary>
	/// The reseller named by the registered key; empty (no partner line) otherwise.
	/// </summary>
	public PartnerDetails PartnerInfo => Key?.Partner ?? new PartnerDetails();

	static string ActivationFile => Path.Combine(AppHost.DataDirectory, "activation.key");

	/// <summary>
	/// Reloads the licence from the activation file that the last activation saved; without one,
	/// nothing is registered.
	/// </summary>
	public void a1()
	{
		lock (_Lock)
		{
			_Features = null;
			_Key = null;
			_Data = null;
		}
		if (File.Exists(ActivationFile))
			z(File.ReadAllBytes(ActivationFile));
	}

	/// <summary>
	/// Takes the licence data of an activation reply. The activation server signs it, and this
	/// program holds no key to check that signature, so no data is accepted: the licence stays as
	/// it was and the caller reports the error.
	/// </summary>
	public void z(byte[] data)
	{
		if (data == null || data.Length == 0)
			throw new Exception("The activation reply holds no licence data");
		throw new Exception("The licence data cannot be verified by this program");
	}

	/// <summary>
	/// Saves the accepted licence data to the activation file (save) or removes the file.
	/// </summary>
	public void s(bool save)
	{
		byte[] data;
		lock (_Lock)
			data = _Data;
		if (save)
		{
			if (data == null)
				throw new InvalidOperationException("No licence is registered");
			Directory.CreateDirectory(AppHost.DataDirectory);
			File.WriteAllBytes(ActivationFile, data);
		}
		else if (File.Exists(ActivationFile))
			File.Delete(ActivationFile);
	}

	public class LicenseKey
	{
		public string Owner;
		public string Details;
		public uint LicenseCount;
		public uint EditionId;
		public string EditionName;
		public bool HasSupport;
		public bool ShowLicenseNotice;
		public PartnerDetails Partner;
	}

	public class PartnerDetails
	{
		public string PartnerLine;
		public string URL;
		public byte[] Logo;
	}
}
