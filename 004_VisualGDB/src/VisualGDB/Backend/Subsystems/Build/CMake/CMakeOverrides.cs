using BSPEngine;
using System.Collections.Generic;
using VisualGDB.Backend.NewToolchainEngine;

namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	/// <summary>
	/// The pending changes of a legacy CMake configuration, filled by the property pages and the
	/// build-flag edits (CMakeBuildSubsystem.AddBuildFlags) and written by
	/// CMakeBuildSubsystem.ApplyState. A group left null is not changed.
	/// </summary>
	internal class CMakeOverrides
	{
		public CMakeScriptReader.CommonSettings? CommonSettings;
		public CMakeBuildSubsystemSettings.CMakeBuildType? ConfigurationType;
		/// <summary>
		/// The flags of ConfigurationType; used only when that is set.
		/// </summary>
		public CMakeScriptReader.ConfigFlags ConfigFlags;
		public string MainTargetID;
		public CMakeScriptReader.TargetSettings? MainTarget;
		/// <summary>
		/// Build flags per target ID; the empty key stands for the startup target.
		/// </summary>
		public Dictionary<string, BuildFlagDefinition> TargetOverrides;
		public bool? LoadCMakePresets;
		public ManagedToolchain Toolchain;
		public McuMessage McuConfiguration;
		public string[] AddedFiles;
	}
}
