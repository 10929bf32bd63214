using System;
using VisualGDB.ExternalProjectSubsystems.Embedded.NRFConnect;

/// <summary>
/// The targets of an nRF Connect project's model, sorted as the project tree shows them: the
/// Zephyr kernel's ELF (the program that is built and debugged), the application library (where
/// the user's sources are), and the groups of kernel libraries, application libraries and other
/// targets.
/// </summary>
internal class TargetSet
{
	public readonly ResourceReference ZephyrKernelTargets = new ResourceReference("Components", TargetType.ZephyrLibrary);
	public readonly ResourceReference AppLibraryTargets = new ResourceReference("Components", TargetType.AppLibrary);
	public readonly ResourceReference NonAppComponent = new ResourceReference("Targets", TargetType.AuxiliaryTarget);

	public ProjectModel2.ProjectTarget ELFTarget;
	public ProjectModel2.ProjectTarget AppTarget;

	/// <summary>
	/// Checks that the model gave the two targets the project's main node is made of; a model
	/// without them cannot be shown as an nRF Connect project.
	/// </summary>
	public void ConnectToModels()
	{
		if (ELFTarget == null)
			throw new Exception("Failed to locate the main ELF target of the nRF Connect project");
		if (AppTarget == null)
			throw new Exception("Failed to locate the application target of the nRF Connect project");
	}
}
