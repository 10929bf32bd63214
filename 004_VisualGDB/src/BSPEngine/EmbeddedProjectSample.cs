namespace BSPEngine
{
	/// <summary>
	/// The description (sample.xml) of a sample project in a BSP's samples folder.
	/// </summary>
	public class EmbeddedProjectSample
	{
		public string Name;
		/// <summary>
		/// The IDs of the frameworks the sample must be built with.
		/// </summary>
		public string[] RequiredFrameworks;
		/// <summary>
		/// Keeps the sample's C sources as C when a C++ project is made from it.
		/// </summary>
		public bool DoNotUpgradeCToCpp;

		/// <summary>
		/// Files of the sample's folder (relative to it) that are not copied to the project.
		/// </summary>
		public string[] IgnoredFiles;
		/// <summary>
		/// Files of the sample's folder (relative to it) copied as they are, without expanding
		/// $$...$$ references.
		/// </summary>
		public string[] BinaryFiles;

		/// <summary>
		/// The C and C++ standards the sample is built with (e.g. "gnu99"; null: the project's).
		/// </summary>
		public string CLanguageStandard;
		public string CPPLanguageStandard;
		public string[] AdditionalIncludeDirectories;
		public string[] PreprocessorMacros;

		/// <summary>
		/// BSP sources that the project references in place, as a Solution Explorer folder.
		/// </summary>
		public VirtualSourceDir AdditionalSourcesFromBSP;
		/// <summary>
		/// Further files copied into the project directory.
		/// </summary>
		public CopiedFile[] AdditionalSourcesToCopy;

		/// <summary>
		/// A file copied from SourcePath (with $$...$$ references) into the project directory as
		/// TargetFileName (null: under its own name), listed in Solution Explorer unless
		/// DoNotAddToSolutionExplorer.
		/// </summary>
		public class CopiedFile
		{
			public string SourcePath;
			public string TargetFileName;
			public bool DoNotAddToSolutionExplorer;
		}
	}
}
