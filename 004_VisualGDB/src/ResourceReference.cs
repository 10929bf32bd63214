using System.Collections.Generic;
using VisualGDB.ExternalProjectSubsystems.Embedded.NRFConnect;

/// <summary>
/// One group of an nRF Connect project's targets as the project tree shows it (TargetGroupNode):
/// the libraries of the Zephyr kernel, those of the application, or the other targets; with the
/// CMake files of the project they come from (the group owns their nodes) and the directory they
/// are grouped by paths under.
/// </summary>
internal class ResourceReference : IIdentifiable, IItemOwner
{
	public readonly string Name;
	public readonly TargetType Type;
	public readonly List<ProjectModel2.ProjectTarget> Components = new List<ProjectModel2.ProjectTarget>();
	public string[] Files;
	public string BaseDirectory;
	/// <summary>
	/// The Zephyr libraries added to the application that CMake has not reloaded yet (the state
	/// ZephyrTarget hands to the project's target model); null for the other groups.
	/// </summary>
	public string[] DiscoveryResults;

	public ResourceReference(string name, TargetType type)
	{
		Name = name;
		Type = type;
	}

	public string UniqueID => "nrfconnect://groups/" + Type;

	public void AddTarget(ProjectModel2.ProjectTarget target) => Components.Add(target);
}
