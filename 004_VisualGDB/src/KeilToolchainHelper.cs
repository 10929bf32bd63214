using BSPEngine;

/// <summary>
/// What a project whose BSP is synthesized from Keil packs needs before CMake runs: its embedded
/// profile's CPU settings taken again from the configured device's Keil CPU type (the processor
/// that CMakeConfigurationBuilder passes as CMAKE_SYSTEM_PROCESSOR), as a new profile gets them
/// from BspContext.CreateProfileFromConfiguredMcu.
/// </summary>
internal static class KeilToolchainHelper
{
	public static void Prepare(PathSegments project)
	{
		var bspContext = project.GetSubsystem<BspContext>(false);
		if (bspContext?.Profile == null)
			return;

		var mcu = bspContext.LoadConfiguredMcu(project, null);
		if (mcu != null)
			BspContext.ApplyKeilCpuSettings(mcu, bspContext.Profile);
	}
}
