using Dravidor.GUI.Portable.Services;

/// <summary>
/// A vendor tool manager (ESP-IDF, PicoSDK): the SDK checkouts and tools it knows of, where it
/// looks for them, and the dialogs that add SDKs or change those locations.
/// </summary>
public interface BuildCommand
{
	/// <summary>
	/// The wording of the manager's overview page.
	/// </summary>
	OverviewInfo Configuration { get; }

	/// <summary>
	/// The thread of the manager's GUI.
	/// </summary>
	UiDispatcher GUIService { get; }

	SearchLocation[] ToolSearchLocations { get; }

	IGuiServiceClient[] GetAllSDKs();

	ListingEntry[] GetAllTools();

	/// <summary>
	/// Lets the user pick an SDK folder and registers it; null when cancelled.
	/// </summary>
	string ImportSDKFromLocalFolder();

	/// <summary>
	/// Lets the user download an SDK; null when cancelled.
	/// </summary>
	string BrowseForOnlineSDK();

	bool ConfigureToolSearchLocations(PortableGUIService gui);

	/// <summary>
	/// Whether the directory is one of the manager's own tool directories.
	/// </summary>
	bool IsDirectlyKnownVendorToolDirectory(string directory);
}
