using System;
using System.IO;
using System.Xml.Serialization;
using BSPEngine;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Backend
{
	/// <summary>
	/// A template exported from an embedded project: its device profile, the debug method with the
	/// package it comes from, and the framework packages it references.
	/// </summary>
	public class EmbeddedUserProjectTemplate : UserProjectTemplate.UserProjectTemplate
	{
		public EmbeddedProfile Profile;
		public EmbeddedDebugSubsystemSettings DebugSettings;
		public string DebugMethodPackageID;
		public string[] ReferencedEFPs;

		/// <summary>
		/// The Solution Explorer folders of the project the template was made from, with the
		/// paths of their files relative to its directory; null: none.
		/// </summary>
		public VirtualSourceDir RootVirtualFolder;

		/// <summary>
		/// The .vgdbtemplate file the template was read from (not saved with it); the files packed
		/// with the template lie in its folder, under their paths relative to the project.
		/// </summary>
		[XmlIgnore]
		public string TemplateFile;

		/// <summary>
		/// Copies the files packed with the template into the new project's directory under the
		/// same relative paths; the template file itself stays behind, and a file the new project
		/// already has is kept.
		/// </summary>
		public void ExtractPackageContents(string directory)
		{
			if (TemplateFile == null)
				return;
			string packageDir = Path.GetDirectoryName(Path.GetFullPath(TemplateFile));
			foreach (var file in Directory.GetFiles(packageDir, "*", SearchOption.AllDirectories))
			{
				if (StringComparer.OrdinalIgnoreCase.Equals(file, Path.GetFullPath(TemplateFile)))
					continue;
				string target = Path.Combine(directory, file.Substring(packageDir.Length).TrimStart('\\', '/'));
				if (File.Exists(target))
					continue;
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				File.Copy(file, target);
			}
		}
	}
}
