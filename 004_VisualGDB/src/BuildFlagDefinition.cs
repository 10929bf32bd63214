/// <summary>
/// Flags to add to a project's build (ProjectConfiguration.AddSourceMapping hands them to the build
/// subsystem): for now the linker's additional inputs, library directories and libraries, as the
/// library resolver finds them.
/// </summary>
internal class BuildFlagDefinition
{
	public class LinkerFlags
	{
		public string[] Inputs;
		public string[] Directories;
		public string[] Libraries;

		/// <summary>
		/// The flags belong to the BSP behind a framework target rather than to the target itself
		/// (EmbeddedProjectEditor.ApplyLinkerSettings writes them to the BSP target).
		/// </summary>
		public bool ApplyToBspTarget;
	}

	public readonly LinkerFlags Linker = new LinkerFlags();

	/// <summary>
	/// The tool flags, sources, include directories and macros that the definition adds.
	/// </summary>
	public ProjectSettingsBundle Settings;

	/// <summary>
	/// The target's structured properties that the flags set (by name, to a string or bool).
	/// </summary>
	public PropertyList Properties;

	/// <summary>
	/// The same flags as the MSBuild properties that set them (MSBuildSubsystem.AddBuildFlags); null
	/// when they have no MSBuild equivalent.
	/// </summary>
	public MSBuildSettings.PropertyUpdate[] SolutionSpecificFlags;

	public class PropertyList
	{
		public PropertyAssignment[] Items;
	}

	public static BuildFlagDefinition ForLibraries(string[] inputs, string[] directories, string[] libraries)
	{
		var result = new BuildFlagDefinition();
		result.Linker.Inputs = inputs;
		result.Linker.Directories = directories;
		result.Linker.Libraries = libraries;
		return result;
	}
}
