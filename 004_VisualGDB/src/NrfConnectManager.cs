using System;
using System.IO;
using VendorSDKManager.Backend.NRFConnect;
using VendorSDKManager.GUI.NRFConnect;

/// <summary>
/// The manager of the NRFConnect SDKs and tools, as the IDE provides it (BspManager.NrfTools).
/// </summary>
public class NrfConnectManager
{
	/// <summary>
	/// Where nrfutil's SDK manager installs the SDKs: one folder per SDK version.
	/// </summary>
	public const string DefaultInstallDirectory = @"C:\ncs";

	/// <summary>
	/// The NRFConnect rules file (NRFConnect.xml): where nrfutil comes from and where it goes.
	/// </summary>
	public readonly IValueHolder<NRFConnectRules> Rules;

	public IExtractionHost Services { get; }

	public NrfConnectManager()
		: this(new BspManager.HostSettings(), new XmlResource<NRFConnectRules>(new string[] { "NRFConnect.xml" }))
	{
	}

	public NrfConnectManager(IExtractionHost services, IValueHolder<NRFConnectRules> rules)
	{
		Services = services;
		Rules = rules;
	}

	/// <summary>
	/// The folder of an SDK that nrfutil installed. The version may carry the SDK type before a
	/// '/' ("nrf/v2.6.0"); throws when that version is not installed.
	/// </summary>
	public string GetSdkDirectory(string version)
	{
		string dir = Path.Combine(DefaultInstallDirectory, KeyValueSplitter.AfterLast(version, '/', version));
		if (!Directory.Exists(dir))
			throw new Exception("NRFConnect SDK " + version + " is not installed");
		return dir;
	}

	/// <summary>
	/// Lets the user install an SDK through nrfutil, with the given version selected; returns the
	/// version installed, or null when cancelled.
	/// </summary>
	public string InstallSdk(string version)
	{
		return Services.GUIService.ShowModelBasedWindow<string>(new NRFConnectDownloadDialog.ModelImpl(this, version));
	}
}
