using System.Xml.Serialization;
using Dravidor.PropertyEngine;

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
		/// The build prints the program's memory use at its end (embedded projects), and the
		/// environment the build runs in gets these variables (ESP-IDF's port and baud rate).
		/// </summary>
		public bool ShowMemoryUsageOutput;
		/// <summary>
		/// Files besides the CMake files whose change makes the project build again (the resources
		/// that an embedded project's targets embed, a Pico SDK project's PIO programs).
		/// </summary>
		public string[] ExtraDependencies;
		public ZalmeZa.Commands.ModifiedEnvirionment ExtraBuildEnvironment;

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

		/// <summary>
		/// What the kind of CMake project adds (an embedded project: its BSP and startup targets).
		/// </summary>
		public ExtensionBase Extension;

		[XmlInclude(typeof(EmbeddedCMakeExtension))]
		[XmlInclude(typeof(ESPIDFExtension))]
		public abstract class ExtensionBase
		{
		}

		/// <summary>
		/// The targets of an embedded CMake project that its profile is read from
		/// (BspContext: ImportToolsUtilities.CreateProjectProfile).
		/// </summary>
		public class EmbeddedCMakeExtension : ExtensionBase
		{
			public CMakeTargetReference StartupTargetReference;
			public CMakeTargetReference BSPReference;
			public CMakeTargetReference TestFWReference;
			/// <summary>
			/// The device and BSP that the BSP target resolved to when the project was loaded.
			/// </summary>
			public ResolvedBSPParameters Resolved;
			/// <summary>
			/// The targets that the debugged target references, each by its output file and type.
			/// </summary>
			public SimplifiedCMakeReference[] AllReferences;
		}

		/// <summary>
		/// A target that another target references, as the debugger is told of it: its output file
		/// (FullPath) and its CMake target type (EXECUTABLE, STATIC_LIBRARY, ...).
		/// </summary>
		public class SimplifiedCMakeReference
		{
			public string FullPath;
			public string Type;
		}

		/// <summary>
		/// What an ESP-IDF CMake project adds: its sdkconfig file, the build's project description
		/// and, in unit test mode, the components whose tests are built (each with its test folder).
		/// </summary>
		public class ESPIDFExtension : ExtensionBase
		{
			public string SDKConfigFile;
			public ESPIDFProjectDescription ProjectDescription;
			public TestableComponentInfo[] TestableComponents;

			public class TestableComponentInfo
			{
				public string ComponentName;
				public string TestPath;
			}
		}

		/// <summary>
		/// A target of the CMake project by its name and the statement that defines it.
		/// </summary>
		public struct CMakeTargetReference
		{
			public string Name;
			public TargetBacktraceEntry Location;

			public CMakeTargetReference(ProjectModel2.ProjectTarget target)
			{
				Name = target.RawModel.name;
				Location = target.BuildRule?.Location ?? default(TargetBacktraceEntry);
			}

			public bool IsValid => Name != null;
		}

		public class ResolvedBSPParameters
		{
			/// <summary>
			/// The MCU ID of the device.
			/// </summary>
			public string Device;
			public VisualGDB.Common_GUI.IDAndVersion Reference;
		}
	}
}
