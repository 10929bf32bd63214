public partial interface ProjectWizardComponent
{
	/// <summary>
	/// The external configurators (the vendor tools that regenerate a BSP from its configuration
	/// project) that the host can run.
	/// </summary>
	ExternalConfiguratorRegistry ExternalConfigurators { get; }
}
