using System.IO;

namespace VisualGDB
{
	/// <summary>
	/// A project's settings file (.vgdbsettings, .vgdbcmake, ...) and, where there is one, the
	/// project file (.vcxproj) that it belongs to.
	/// </summary>
	public class ProjectSettingsFileInfo
	{
		public string SettingsFile;
		public string ProjectFilePath;

		public ProjectSettingsFileInfo()
		{
		}

		public ProjectSettingsFileInfo(string settingsFile, string projectFilePath = null)
		{
			SettingsFile = settingsFile;
			ProjectFilePath = projectFilePath;
		}

		public bool SettingsFileExists => SettingsFile != null && File.Exists(SettingsFile);

		public override string ToString() => SettingsFile;
	}
}
