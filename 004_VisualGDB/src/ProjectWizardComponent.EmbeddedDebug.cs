public partial interface ProjectWizardComponent
{
	/// <summary>
	/// The host's additions to the embedded debug subsystem (its property pages and debug methods).
	/// </summary>
	EmbeddedDebugExtensions Current { get; }
}
