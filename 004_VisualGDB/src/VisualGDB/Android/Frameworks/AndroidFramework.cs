using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace VisualGDB.Android.Frameworks
{
	/// <summary>
	/// An Android framework that projects can reference: read from its definition file, with the
	/// folders it lists relative to that file's folder.
	/// </summary>
	public class AndroidFramework
	{
		public string UniqueID;

		/// <summary>
		/// The framework's Java library projects (Ant projects) that a project referencing the
		/// framework builds against; null for a framework without Java code.
		/// </summary>
		public string[] JavaModuleDirectories;

		/// <summary>
		/// The sample projects that a new project can be made from (the Android project wizard's
		/// framework page); null for none.
		/// </summary>
		public AdvancedProjectTemplate[] Samples;

		/// <summary>
		/// How a Windows port of a sample is built in Visual Studio beside the Android build; null
		/// when the framework has no Windows port.
		/// </summary>
		public WindowsPortSettings WindowsPort;

		/// <summary>
		/// The definition file the framework was read from (not stored in it).
		/// </summary>
		[XmlIgnore]
		public string XMLFilePath;

		/// <summary>
		/// The Java library projects as full paths; null when there are none.
		/// </summary>
		[XmlIgnore]
		public string[] AbsoluteJavaReferenceDirectories => ConvertDirectoriesToAbsolute(JavaModuleDirectories);

		/// <summary>
		/// Folders of the framework (relative to its definition file's folder, or rooted) as full
		/// paths; null stays null.
		/// </summary>
		public string[] ConvertDirectoriesToAbsolute(string[] directories)
		{
			if (directories == null)
				return null;
			string baseDirectory = Path.GetDirectoryName(XMLFilePath);
			return directories.Select(d => Path.GetFullPath(Path.Combine(baseDirectory, d))).ToArray();
		}

		public override string ToString() => UniqueID;

		/// <summary>
		/// The MSBuild settings of the Windows port, with folders relative to the framework's
		/// definition file.
		/// </summary>
		public class WindowsPortSettings
		{
			public string[] IncludeDirectories;
			public string[] PreprocessorMacros;
			public string AdditionalDependencies;
			public string[] AdditionalLibraryDirectories;
			public ReferencedProject[] ReferencedProjects;
			/// <summary>
			/// Output folders of the configurations under the solution directory; null keeps the
			/// default.
			/// </summary>
			public string DebugDirectoryName, ReleaseDirectoryName;
			/// <summary>
			/// The folder under the project directory that the port is started in.
			/// </summary>
			public string LaunchSubdirectory;
			/// <summary>
			/// A file of the framework copied into the project and built only by the Windows port.
			/// </summary>
			public string InitFile;
			/// <summary>
			/// The Visual Studio versions (revisions: 10 for 2010, 15 for 2017) that the port can be
			/// made for.
			/// </summary>
			public int MinVSVersion, MaxVSVersion;
		}

		/// <summary>
		/// A Visual Studio project of the framework that the Windows port references, for the
		/// Visual Studio versions from MinVSVersion to MaxVSVersion.
		/// </summary>
		public class ReferencedProject
		{
			public string RelativePath;
			public int MinVSVersion, MaxVSVersion;
		}
	}
}
