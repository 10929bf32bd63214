using GardaTec.Abstractions;

/// <summary>
/// The IDE's side of a project wizard run from its New Project dialog (DteWizard, or
/// DebugIntegration.CreateWizardContext): the solution that the wizard adds its projects to.
/// </summary>
public interface IWizardContext
{
	/// <summary>
	/// The host through which a portable project wizard creates its projects in this solution.
	/// </summary>
	IProjectWizardHost CreateWizardHost();
}
