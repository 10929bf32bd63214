using static VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo;

/// <summary>
/// The profile of an embedded CMake project, read from its CMake targets rather than from a
/// profile file: the BSP target it came from and the device and BSP that target resolved to.
/// </summary>
public class ArmToolchainSettings : VisualGDB.Backend.Subsystems.Project.EmbeddedProfile
{
	public CMakeTargetReference BSPReference;
	public ResolvedBSPParameters ResolvedParameters;
	/// <summary>
	/// The test framework target whose properties hold the test framework's ID and configuration
	/// (EmbeddedProjectEditor.CommitEmbeddedProfile writes them there when it is set).
	/// </summary>
	public CMakeTargetReference TestFWReference;
	/// <summary>
	/// The memory list file of the startup target (its target.memlist_file property), where the
	/// profile's extra memories are saved.
	/// </summary>
	public string MemoryListFile;
	/// <summary>
	/// The startup target (the executable) whose CMake file registers the projects imported from
	/// other tools (the imported-project check reads them from that file).
	/// </summary>
	public CMakeTargetReference Stub;
}
