/// <summary>
/// What the pages of the WICED project wizard collect: the WICED SDK that the application builds
/// in and the platform it is built for, beside the project directory and toolchain that every
/// wizard has.
/// </summary>
public class WicedWizardState : WizardState
{
	/// <summary>
	/// The SDK's folder (WICEDBuildSubsystemSettings.SDKDirectory); the project goes under its apps
	/// folder.
	/// </summary>
	public string SDKDirectory;

	/// <summary>
	/// The platform (a folder name under the SDK's platforms folder).
	/// </summary>
	public string Platform;
}
