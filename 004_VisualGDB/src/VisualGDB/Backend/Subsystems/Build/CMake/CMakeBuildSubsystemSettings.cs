using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BSPEngine;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Core.CMakeClient;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	/// <summary>
	/// The build settings of a CMake project: how CMake and the build tool are started, where the
	/// build directory is, and (with ProjectModeSettings) the per-target and tree settings of the
	/// advanced CMake project mode. The XML type name keys saved project files; keep it stable.
	/// </summary>
	[XmlType("com.visualgdb.build.cmake")]
	public class CMakeBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
	{
		public enum CMakeBuildType
		{
			Debug,
			Release,
			RelWithDebInfo,
			MinSizeRel,
			DEBUG,
			RELEASE,
			RELWITHDEBINFO,
			MINSIZEREL,
		}

		/// <summary>
		/// How a configuration name is cased when it is passed to CMake as CMAKE_BUILD_TYPE.
		/// </summary>
		public enum ConfigurationTypeCase
		{
			AsIs,
			Upper,
			Lower,
		}

		/// <summary>
		/// Which headers are shown under a target besides the ones CMake reports. Unspecified (0)
		/// on a target falls back to the project's default.
		/// </summary>
		public enum TargetHeaderDiscoveryMode
		{
			Unspecified,
			AsGlobalSettings,
			None,
			HeaderDirectory,
			HeaderDirectoryAndSubdirectories,
		}

		/// <summary>
		/// Which copy is hidden when several CMake projects report a target with the same output.
		/// </summary>
		public enum RedundantTargetHideMode
		{
			DoNotHide,
			HideInnerProjectTargets,
			HideOuterProjectTargets,
		}

		/// <summary>
		/// A folder of the tree that groups targets and other items by their IDs.
		/// </summary>
		public class VirtualProjectItemFolder
		{
			public string Name;
			public List<string> Contents = new List<string>();
			public List<VirtualProjectItemFolder> Subfolders = new List<VirtualProjectItemFolder>();
		}

		public struct CMakeTargetDebugSettings
		{
			public string Arguments;
			public string WorkingDirectory;
		}

		public struct CMakeTargetDeploymentSettings
		{
			public string Path;
			public VisualGDB.Backend.Subsystems.Debugging.RemoteDebugSubsystemSettings.DeploymentCondition Mode;
			public bool DeployIfNotSpecificallyReferenced;
			public bool DoNotDeployVersionedBinaries;
			public string AdditionalNamesForDeplyoment;
		}

		/// <summary>
		/// The settings kept for one target, keyed by TargetID (the target's name). A struct: a
		/// lookup that finds nothing yields an empty entry that the caller fills and stores.
		/// </summary>
		public struct CMakeTargetSpecificSettings
		{
			public string TargetID;
			public TargetHeaderDiscoveryMode HeaderDiscoveryMode;
			public string[] AlternateHeaderDirectories;
			public string AlternateNameForBuilding;
			public PropertyDictionary.KeyValue[] AdditionalInternalVariables;
			public List<ResourceDirectoryReference> ResourceDirectories;
			public VirtualSourceFolder RootVirtualSourceFolder;
			public CMakeTargetDebugSettings Debug;
			public CMakeTargetDeploymentSettings Deployment;
		}

		public class CMakeProjectModeSettings
		{
			/// <summary>
			/// How the tree shows targets and sources. A struct, so that an edited copy can be
			/// compared with the stored one.
			/// </summary>
			public struct CMakeProjectItemSettings
			{
				public bool GroupSourcesByTypes;
				public bool GroupSourcesByPaths;
				public bool GroupTargetsByPaths;
				public bool FollowCMakeSourceGroups;
				public bool SortTargetsByName;
				public bool SortSourcesByName;
				public bool FoldSingleItemPathLevels;
				public bool AutoRefreshProject;
				public bool AlwaysConsiderOutdated;
				public bool UseCMakeUpToDateCheck;
				public bool BuildAllTargetsInSubdir;
				public RedundantTargetHideMode RedundantTargetMode;
			}

			public Guid ProjectGUID;
			public CMakeProjectItemSettings ProjectItemSettings;
			public CMakeTargetSpecificSettings[] TargetSpecificSettings;
			public List<VirtualProjectItemFolder> VirtualFolders = new List<VirtualProjectItemFolder>();
			public string[] ExtraFiles;
			public DebugOnlyTarget[] DebugOnlyTargets;
			public string StartupTarget;
			public string DeploymentDirectory;
			public bool SetLDLibraryPathFromDependentArtifacts;
			public TargetHeaderDiscoveryMode DefaultHeaderDiscoveryMode;
			public string[] HeaderExtensions;
			public ConfigurationTypeCase ConfigurationNameCase;
			public string CustomTargetDefinitionDirectory;
			public SccInformation SourceControl;

			public AndroidSettings AndroidExtension;
			public ESPIDFSettings ESPIDFExtension;
			public NRFConnectSettings NRFConnectExtension;
			public ICMakeProjectModeSettingsExtension Extension;

			/// <summary>
			/// The extension that is set, the SDK-specific ones first.
			/// </summary>
			[XmlIgnore]
			public ICMakeProjectModeSettingsExtension EffectiveExtension => (ICMakeProjectModeSettingsExtension)AndroidExtension ?? (ICMakeProjectModeSettingsExtension)ESPIDFExtension ?? (ICMakeProjectModeSettingsExtension)NRFConnectExtension ?? Extension;
		}

		public class AndroidSettings : ICMakeProjectModeSettingsExtension
		{
			public string AppSubdirectory;
			public string CMakeListsSubdirectory;
			public string OutputSubdirectory;
			public string AndroidPlatform;
		}

		public class ESPIDFSettings : ICMakeProjectModeSettingsExtension
		{
			public VisualGDB.WPF.Embedded.IDFCheckoutDatabase.IDFCheckout IDFCheckout;
			public string IDFTarget;
			public string DeviceID;
			public string COMPort;
			public string BaudRate;
			public string MainComponentName;
			public string[] EnabledUnitTests;
			public bool SuppressTestPrerequisiteChecks;
			public bool UseCCache;
			public bool UseRawTerminalForFLASHProgramming;
		}

		public class NRFConnectSettings : ICMakeProjectModeSettingsExtension
		{
			public string SDKVersion;
		}

		public CMakeBuildType ConfigurationType;
		public string BinaryDirectory;
		public string RelativeSourceDirectory;
		public CommandLineAction CMakeCommand;
		public CommandLineAction MakeCommandTemplate;
		public string CMakeMakefileType;
		public string CMakeSystemName;
		public string MainCMakeTarget;
		public string ExplicitDebugTarget;
		public bool UpdateSourcesInCMakeFile;
		public bool ExportCompileCommands;
		public bool DisableToolchainFile;
		public string ExistingToolchainFile;
		public bool LoadCMakePresets;
		public bool UseCCache;
		public string[] ExtraPrefixDirectories;
		public string[] ExtraModuleDirectories;
		public string[] ExtraConfigurationVariables;
		public string PrefixOnBuildMachine;
		public string OptionalDeploymentPrefix;
		public CMakeProjectModeSettings ProjectModeSettings;

		[XmlIgnore]
		public bool IsNinja => CMakeMakefileType == "Ninja";

		/// <summary>
		/// A copy that shares no command with this one (the embedded CMake project gives the copy
		/// another toolchain for a platform configuration's build settings).
		/// </summary>
		public CMakeBuildSubsystemSettings Clone()
		{
			var result = (CMakeBuildSubsystemSettings)MemberwiseClone();
			result.CMakeCommand = CMakeCommand?.Clone();
			result.MakeCommandTemplate = MakeCommandTemplate?.Clone();
			return result;
		}
	}
}
