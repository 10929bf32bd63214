public partial interface ProjectWizardComponent
{
	/// <summary>
	/// The solution open in the IDE; null where the host has no IDE.
	/// </summary>
	ISolutionManager SolutionManager { get; }
}
