namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// What the IDE knows about a CMake project beyond the common debugging info: the selected
	/// configuration and target and the files CMake reads.
	/// </summary>
	public class CMakeSpecificIDEInfo : SpecificIDEInfoBase
	{
		public string CurrentConfiguration;
		public string[] AllCMakeFiles;

		/// <summary>
		/// Full path of the target to run or debug; null selects the project's startup target.
		/// </summary>
		public string SpecificTargetName;
		public bool HasUnitTests;

		/// <summary>
		/// The install and staging prefixes from the CMake cache (CMAKE_INSTALL_PREFIX,
		/// CMAKE_STAGING_PREFIX); null when the cache sets none.
		/// </summary>
		public string InstallPrefix;
		public string StagingPrefix;

		/// <summary>
		/// The build directory of the target being built, where it is not the project's own.
		/// </summary>
		public string BuildDirectoryOverride;

		/// <summary>
		/// Lets go of the raw terminal once the build is over.
		/// </summary>
		public bool DisconnectRawTerminal;

		/// <summary>
		/// The one source file to build (with how it is built), or null to build targets.
		/// </summary>
		public string SpecificSourceFile;
		public VisualGDB.ProjectEngine.SingleFileBuildMode SingleFileBuildMode;

		/// <summary>
		/// Runs the install step after the build.
		/// </summary>
		public bool Install;

		/// <summary>
		/// Called when the build finds no makefile in the build directory: reconfigures the project
		/// in that context and tells whether the build can go on.
		/// </summary>
		internal System.Func<PathSegments, bool> ReconfigureProjectCallback;
	}
}
