using System.Collections.Generic;
using BSPEngine;

namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// What the IDE passes on about a project when it is debugged, run or traced; the command line
	/// reads it from /prjinfo:&lt;xml&gt;.
	/// </summary>
	public class IDELevelProjectInfoForDebugging
	{
		public string TargetPath;
		/// <summary>
		/// The GDB that the project's SDK brings (the ESP-IDF or Pico SDK tools), used in place of
		/// the toolchain's; null keeps the toolchain's.
		/// </summary>
		public string GDBExecutableOverride;
		/// <summary>
		/// What an embedded project of an SDK adds to the debug session's variables (the ESP-IDF
		/// flasher's images and options, as a command line).
		/// </summary>
		public string AdditionalEmbeddedVariables;
		/// <summary>
		/// What the device terminal sends to reset the board when it opens (the Arduino board's
		/// reset sequence); null for none.
		/// </summary>
		public string RawTerminalResetSequence;
		/// <summary>
		/// The configuration and platform the IDE has selected; null leaves the project's own.
		/// </summary>
		public string ConfigurationNameOverride;
		public string ExplicitPlatformName;
		public LinkerScriptInfo KnownLinkerScript;
		public PropertyDictionary ExtraProjectVariables;
		public SpecificIDEInfoBase ProjectSpecificInfo;
		/// <summary>
		/// The project-specific info of a CMake project; null for other projects.
		/// </summary>
		public CMakeSpecificIDEInfo CMakeInfo => ProjectSpecificInfo as CMakeSpecificIDEInfo;
		/// <summary>
		/// The device profile that the IDE hands in for an embedded project it has just imported,
		/// before the project keeps one of its own (BspContext takes it first); null otherwise.
		/// </summary>
		public VisualGDB.Backend.Subsystems.Project.EmbeddedProfile InitialProfile;
		public TracingParameterSet TracingParameters;
		public string SolutionFile;
		public string[] AllNatvisFiles;
		/// <summary>
		/// Libraries the project links with from other projects: their folders go on the program's
		/// LD_LIBRARY_PATH.
		/// </summary>
		public string[] ExtraLibrariesForLDLibraryPath;
		/// <summary>
		/// Built files that are deployed with the program; with FirstDependentArtifactIsPrimaryTarget
		/// the first one is the program itself.
		/// </summary>
		public List<DependentArtifact> DependentArtifacts = new List<DependentArtifact>();
		public bool FirstDependentArtifactIsPrimaryTarget;
		/// <summary>
		/// The directories that the projects this one references upload before debugging, each
		/// pointed at its own project's build machine.
		/// </summary>
		public List<VisualGDB.Backend.Subsystems.Project.SynchronizedDirectory> SynchronizedDirectoriesFromReferences = new List<VisualGDB.Backend.Subsystems.Project.SynchronizedDirectory>();
		/// <summary>
		/// The directory on the target that the project's artifacts are deployed to (a CMake
		/// project's deployment directory); the debug session knows it as $(DeployDir).
		/// </summary>
		public string DeploymentDirectory;
		public CodeCoverageInfo[] CodeCoverage;
		/// <summary>
		/// Set when the coverage of the main project is already in CodeCoverage, so the debugger
		/// does not ask its build system again.
		/// </summary>
		public bool CodeCoverageForMainProjectQueried;
		/// <summary>
		/// The source directory mappings of the projects that this one references, so that the
		/// debugger finds their sources too.
		/// </summary>
		public VisualGDBProjectHelpers.SourceDirMapping[] SourceDirMappingsFromReferencedProjects;
	}
}
