using System.Collections.Generic;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake;

/// <summary>
/// One group of an ESP-IDF CMake project's targets as the project tree shows it: the ESP-IDF
/// components, the project's own components, or the other targets; with the labels shown above
/// the targets.
/// </summary>
internal class ComponentInfo : IIdentifiable
{
	public readonly string Name;
	public readonly TargetType Type;
	public readonly List<ProjectModel2.ProjectTarget> Targets = new List<ProjectModel2.ProjectTarget>();
	public string[] Labels;

	public ComponentInfo(string name, TargetType type)
	{
		Name = name;
		Type = type;
	}

	public string UniqueID => "esp-idf://groups/" + Type;
}
