using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using ZalmeZa.Commands;

/// <summary>
/// The pending settings of an MSBuild project's configuration (MSBuildSubsystem.CreateState,
/// applied to the .vcxproj configuration by its ApplyState). A value left null keeps the
/// project's own; the test framework choice is the base class's.
/// </summary>
internal class MSBuildSettings : CustomBuildSettings
{
	/// <summary>
	/// The toolchain to build with (its ID, version and remote build tools are written).
	/// </summary>
	public ManagedToolchain Manager;

	/// <summary>
	/// Compiler and linker flags that replace the configuration's.
	/// </summary>
	public ToolFlags Flags;

	public MSBuildPropertyList PropertyList;

	/// <summary>
	/// MSBuild properties set one by one (AddBuildFlags collects them from the flag definitions).
	/// </summary>
	public PropertyUpdate[] MSBuildFlags;

	/// <summary>
	/// The host written as the configuration's RemoteBuildHost; an empty settings object stands for
	/// no remote host.
	/// </summary>
	public RemoteHostSettings DefaultRemoteHostSettings;

	public LocalBuildSettings LocalBuild;

	/// <summary>
	/// The VisualGDB variables mapped to MSBuild properties in the project's "-user.props" file.
	/// </summary>
	public VisualGDBProjectHelpers.BuildVariable[] UserVariables;

	public bool? FlattenObjectDirectories;

	/// <summary>
	/// True builds remotely with Ninja, false with Make.
	/// </summary>
	public bool? UseNinja;

	/// <summary>
	/// One MSBuild property of a rule: Name is the rule (e.g. "Gcc"), Path the property in it and
	/// Directory the value. Off replaces the property's value; On appends it after a ';'.
	/// </summary>
	public class PropertyUpdate
	{
		public string Name;
		public string Path;
		public string Directory;
		public ToggleState Settings;
	}

	public class LocalBuildSettings
	{
		/// <summary>
		/// Written lower-case ("true"/"false") to the LocalBuild rule's GenerateBuildScript.
		/// </summary>
		public bool GenerateBuildScript;
	}
}
