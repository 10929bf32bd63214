public partial interface ProjectWizardComponent
{
	/// <summary>
	/// The managers of vendor SDKs and tools; null where the host offers none.
	/// </summary>
	IVendorToolsProvider VendorTools { get; }
}
