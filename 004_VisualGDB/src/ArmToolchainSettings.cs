using static VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo;

/// <summary>
/// The profile of an embedded CMake project, read from its CMake targets rather than from a
/// profile file: the BSP target it came from and the device and BSP that target resolved to.
/// </summary>
public class ArmToolchainSettings : VisualGDB.Backend.Subsystems.Project.EmbeddedProfile
{
	public CMakeTargetReference BSPReference;
	public ResolvedBSPParameters ResolvedParameters;
}
