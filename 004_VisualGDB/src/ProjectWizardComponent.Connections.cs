public partial interface ProjectWizardComponent
{
	/// <summary>
	/// The SSH connections that the actions of this host share.
	/// </summary>
	ConnectionPool Connections { get; }

	/// <summary>
	/// The stores of the user's SSH hosts, host aliases and host-wide settings.
	/// </summary>
	SettingsStores Stores { get; }
}
