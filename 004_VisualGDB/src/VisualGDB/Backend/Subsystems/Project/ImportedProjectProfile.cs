using BSPEngine;

namespace VisualGDB.Backend.Subsystems.Project
{
	/// <summary>
	/// What an embedded project keeps of the other tool's project it was imported from
	/// (EmbeddedProfile.ImportedProject): where that project is, which importer read it with which
	/// settings, the folder tree and build settings it gave, and the files it was read from with
	/// their times, so that the project-load check sees when it changed and can re-import it.
	/// </summary>
	public class ImportedProjectProfile
	{
		/// <summary>
		/// The original project file, relative to the project directory.
		/// </summary>
		public string RelativeProjectPath;
		public string ImporterID;
		public System.Xml.XmlElement ImporterSettings;
		public VirtualDirectorySnapshot RootDirectory;
		public ImportedExternalProject.ImportedConfiguration[] Configurations;
		public Dependency[] AllDependencies;

		/// <summary>
		/// A file that the import read, relative to the project directory, with its last write
		/// time (a UTC file time) at the import.
		/// </summary>
		public class Dependency
		{
			public string RelativePath;
			public long Timestamp;
		}
	}
}
