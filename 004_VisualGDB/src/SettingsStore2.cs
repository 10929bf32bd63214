using System.IO;
using BSPEngine;

/// <summary>
/// The settings that a project keeps in an XML file of its own beside its settings file (the
/// settings file name with ".sheet.xml" appended): read with GetXMLSettings (null when the project
/// has none yet), replaced as a whole with OverrideXMLSettings.
/// </summary>
internal static class SettingsStore2
{
	static string GetSheetPath(ProjectContext4 project)
	{
		string settingsFile = project.ProjectSettings.SavedFileName;
		if (settingsFile == null)
			throw new InvalidDataException("The project settings have not been saved to a file yet");
		return Path.GetFullPath(settingsFile) + ".sheet.xml";
	}

	public static VisualGDBPropertySheet GetXMLSettings(ProjectContext4 project)
	{
		string path = GetSheetPath(project);
		if (!File.Exists(path))
			return null;
		return XmlTools.LoadObject<VisualGDBPropertySheet>(path);
	}

	public static void OverrideXMLSettings(ProjectContext4 project, VisualGDBPropertySheet settings)
	{
		XmlTools.SaveObject(settings, GetSheetPath(project));
	}
}
