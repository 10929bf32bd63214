using System.Collections.Generic;
using BSPEngine;
using VisualGDB.Backend.Embedded.CMake;
using VisualGDB.TestEngine;

/// <summary>
/// The kinds of data the embedded CMake project keeps on each target (ProjectModel2.ProjectTarget.State),
/// chosen by the target's type in the CMake cache: BSPs, libraries, projects, frameworks, packages,
/// test frameworks and resource owners.
/// </summary>
internal static class FrameworkKinds
{
	/// <summary>
	/// Data of a target that can reference a BSP.
	/// </summary>
	public abstract class BspFramework
	{
		/// <summary>
		/// The BSP target this one references; null when it references none.
		/// </summary>
		public ProjectModel2.ProjectTarget BspTarget;

		/// <summary>
		/// Set from the target's IS_DUMMY cache entry: such a target shows none of its own nodes.
		/// </summary>
		public bool IsInactive;

		/// <summary>
		/// The embedded resources the target references (REFERENCED_RESOURCES); null when it references none.
		/// </summary>
		public ResourceEntry[] ProvidedHeaders;
	}

	/// <summary>
	/// A framework target ("bsp_framework"): FRAMEWORK_ID, FRAMEWORK_CAPTION and FRAMEWORK_TYPE from the cache.
	/// </summary>
	public class FrameworkData : BspFramework
	{
		public string FrameworkKey;
		public string Caption;
		public EmbeddedFrameworkType Type;

		/// <summary>
		/// The framework's definition, looked up through its BSP or the framework catalog; null when not found.
		/// </summary>
		public EmbeddedFramework Definition;

		public string Directory;
	}

	/// <summary>
	/// A BSP target ("bsp" or "standalone_bsp").
	/// </summary>
	public class BspData : FrameworkData
	{
		public LoadedBSP LoadedBsp;
		/// <summary>
		/// The device of the BSP that the target's MCU entry names (or the device its vendor
		/// configurator's project gives); null when the BSP has no such device.
		/// </summary>
		public LoadedBSP.LoadedMCU LoadedMcu;
		/// <summary>
		/// The BSP's ID and version from the target's ID and VERSION cache entries.
		/// </summary>
		public VisualGDB.Common_GUI.IDAndVersion Reference;
		public BspTranslator Translator;
		/// <summary>
		/// The folder of a stand-alone BSP (the target's SOURCE cache entry), which its export copies.
		/// </summary>
		public string Source;
		/// <summary>
		/// The folder that the project names for the BSP (EXPLICIT_LOCATION), as a copy put under
		/// source control sets it.
		/// </summary>
		public string ExplicitLocation;
		/// <summary>
		/// Code coverage is built into the BSP's frameworks (COVERAGE_ENABLED), except for the
		/// targets listed in TargetsExcludedFromCoverage (TARGETS_EXCLUDED_FROM_COVERAGE).
		/// </summary>
		public bool CoverageEnabled;
		public string[] TargetsExcludedFromCoverage;
		/// <summary>
		/// A "standalone_bsp" target (a BSP kept in the project) rather than a "bsp" target of a
		/// shared BSP.
		/// </summary>
		public bool IsStandalone => BspTarget?.BuildRule?.Definition?.Name == "standalone_bsp";
		public string DeviceName;
		/// <summary>
		/// The project's toolchain (its directory and binding) that the BSP was loaded for.
		/// </summary>
		public ToolchainContext Toolchain;

		/// <summary>
		/// The project that manages this BSP (MANAGED_FROM); empty for a BSP of its own.
		/// </summary>
		public string LinkedProject;

		/// <summary>
		/// The framework targets that reference this BSP.
		/// </summary>
		public List<ProjectModel2.ProjectTarget> Frameworks = new List<ProjectModel2.ProjectTarget>();
	}

	/// <summary>
	/// A BSP configured by an external configurator (a non-empty CONFIGURABLE_PROJECT).
	/// </summary>
	public class LibraryData : BspData
	{
		/// <summary>
		/// The vendor configurator's project (CONFIGURABLE_PROJECT), the configurator
		/// (CONFIGURATOR_ID) and the project profile generated from it (GENERATED_PROJECT_PROFILE).
		/// </summary>
		public string ConfigurableProject;
		public string ConfiguratorID;
		public string GeneratedProjectProfile;
	}

	/// <summary>
	/// A test framework target ("testfw").
	/// </summary>
	public class TestFrameworkData : FrameworkData
	{
		public TestFrameworkDefinition Framework;
	}

	/// <summary>
	/// A stand-alone framework target ("standalone_framework") loaded from its FRAMEWORK_LOCATION.
	/// </summary>
	public class PackageData : FrameworkData
	{
	}

	/// <summary>
	/// An embedded executable ("bsp_exe") with its linker script.
	/// </summary>
	public class CMakeProjectData : BspFramework
	{
		public string LinkerScript;
		/// <summary>
		/// The linker script that the target names itself (EXPLICIT_LINKER_SCRIPT); null when it
		/// uses the BSP's.
		/// </summary>
		public string ExplicitLinkerScript;
		/// <summary>
		/// The test framework target ("testfw") that the executable references; null for none.
		/// </summary>
		public ProjectModel2.ProjectTarget TestFramework;
		public string BaseDirectory;
		public string ListsFilePath;
		public bool IsBsp;

		/// <summary>
		/// Set when the project's only BSP is a library BSP shown merged into the project node.
		/// </summary>
		public bool HasMergedBsp;
	}

	/// <summary>
	/// An embedded resource target ("embedded_target") and the target it is taken from (SOURCE_TARGET).
	/// </summary>
	public class ResourceOwnerData
	{
		/// <summary>
		/// The SOURCE_TARGET cache entry: the name of the owning target.
		/// </summary>
		public string SourceTarget;

		public ProjectModel2.ProjectTarget Owner;
	}

	/// <summary>
	/// A library built on a BSP ("bsp_lib", add_bsp_based_library); it references its BSP as an
	/// executable does.
	/// </summary>
	public class BspLibraryData : BspFramework
	{
	}

	/// <summary>
	/// An additional output of an executable ("auxiliary_exe_output").
	/// </summary>
	public class AuxiliaryOutputData
	{
	}

	/// <summary>
	/// The header that an embedded resource is declared in ("resource_header").
	/// </summary>
	public class ResourceHeaderData
	{
	}

	/// <summary>
	/// The object file that an embedded resource is built into ("resource_object").
	/// </summary>
	public class ResourceObjectData
	{
	}

	public class ImportedSdkData
	{
	}

	public class ToolchainData
	{
	}

	public class SimulationData
	{
	}
}
