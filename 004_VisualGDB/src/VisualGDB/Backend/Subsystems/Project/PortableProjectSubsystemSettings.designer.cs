using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Project {
	[XmlType("com.visualgdb.project.portable")]
	public class PortableProjectSubsystemSettings : ProjectSubsystemSettingsBase
	{
		public const string SubsystemID = "com.visualgdb.project.portable";

		public string MainSourceDirectory = "$(ProjectDir)";
	}
}
