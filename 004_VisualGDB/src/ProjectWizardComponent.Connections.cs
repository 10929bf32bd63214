public partial interface ProjectWizardComponent
{
	/// <summary>
	/// The SSH connections that the actions of this host share.
	/// </summary>
	ConnectionPool Connections { get; }
}
