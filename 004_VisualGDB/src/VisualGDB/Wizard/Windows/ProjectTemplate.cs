using System.Xml.Serialization;

namespace VisualGDB.Wizard.Windows
{
	/// <summary>
	/// A project template of the Windows wizard: a folder of sources (a template.xml describing it
	/// beside them) that is copied into a new project, for an application, a library or a Python
	/// module, and the build system its files are made for.
	/// </summary>
	public class ProjectTemplate
	{
		public string Name;
		public bool App;
		public bool StaticLib;
		public bool DynamicLib;
		/// <summary>
		/// The script that loads a Python module template's module; null for other templates.
		/// </summary>
		public string MainPythonScript;
		public ExternalBuildSystemType BuildSystem;

		/// <summary>
		/// The folder that holds the template's files.
		/// </summary>
		[XmlIgnore]
		public string Directory;

		public override string ToString() => Name;

		/// <summary>
		/// A copy, so that a wizard's changes (the build system) do not reach the catalog.
		/// </summary>
		public ProjectTemplate Clone() => (ProjectTemplate)MemberwiseClone();
	}
}
