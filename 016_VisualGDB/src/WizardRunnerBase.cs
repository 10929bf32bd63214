using System.IO;
using GardaTec.Abstractions;
using VisualGDB.Interfaces.Plugins;
using ZalmeZa.Documents;

/// <summary>
/// A project wizard that the IDE's New Project dialog runs through DteWizard: it creates the
/// project in the directory that the dialog chose.
/// </summary>
public abstract class WizardRunnerBase
{
	/// <summary>
	/// Returns the created project, or null when the wizard added its projects to the solution
	/// itself; cancelling throws OperationCanceledException.
	/// </summary>
	public abstract IVCProject DoRunWizardOrThrowException(IProjectWizard2 context, string localDirectory, string projectName);

	/// <summary>
	/// The request of a portable wizard for the project that the dialog named: the dialog's
	/// directory is the project's own, so the request's location is the directory that holds it.
	/// </summary>
	public static NewProjectRequest CreateWizardArguments(string localDirectory, string projectName)
	{
		return new NewProjectRequest(new DocumentPath(Path.GetDirectoryName(Path.GetFullPath(localDirectory))), projectName);
	}
}
