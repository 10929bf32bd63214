using System;
using System.IO;
using BSPEngine;

namespace VisualGDB.Backend.UserProjectTemplate
{
	/// <summary>
	/// A project template that the user exported from a configuration (ITemplateProvider.CreateProjectTemplate);
	/// each kind of project (Linux, embedded) has its own, with the build settings that its build
	/// subsystem made (BuildSettingsProvider.CreateBuildSettings). It is saved as a .vgdbtemplate
	/// file in a folder that also holds the project's files at their paths relative to the project
	/// (SavedFileName: where it was read from).
	/// </summary>
	public abstract class UserProjectTemplate : XmlTools.SerializableObjectWithFileNameTracking
	{
		public BuildSettingsTemplate BuildSettings;

		/// <summary>
		/// The Solution Explorer folders of the exported project with their files (relative to the
		/// project directory); null when the template records none.
		/// </summary>
		public VirtualSourceDir RootVirtualFolder;

		/// <summary>
		/// Copies the files that the template's folder holds into the new project's directory, at
		/// the same relative paths; the template file and the exported project's own project and
		/// settings files stay behind (the wizard makes the new project's own).
		/// </summary>
		public void ExtractPackageContents(string directory)
		{
			if (SavedFileName == null)
				throw new Exception("The location of the project template is unknown");
			string templateDir = Path.GetDirectoryName(Path.GetFullPath(SavedFileName));
			foreach (var file in Directory.GetFiles(templateDir, "*", SearchOption.AllDirectories))
			{
				string name = file.ToLower();
				if (name.EndsWith(".vgdbtemplate") || name.EndsWith(".vcxproj") || name.EndsWith(".vcxproj.filters") || name.EndsWith(".vgdbsettings"))
					continue;
				string target = Path.Combine(directory, file.Substring(templateDir.Length).TrimStart('\\', '/'));
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target, true);
			}
		}
	}
}
