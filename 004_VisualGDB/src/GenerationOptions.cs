using VisualGDB.Backend.Subsystems.Build.CMake;

/// <summary>
/// How a code model read from CMake is turned into the project model: which of the targets that
/// several projects report is hidden, and whether targets are sorted by name.
/// </summary>
public struct GenerationOptions
{
	public readonly CMakeBuildSubsystemSettings.RedundantTargetHideMode RedundantTargetHideMode;
	public readonly bool SortTargets;

	public GenerationOptions(CMakeBuildSubsystemSettings.RedundantTargetHideMode redundantTargetHideMode, bool sortTargets)
	{
		RedundantTargetHideMode = redundantTargetHideMode;
		SortTargets = sortTargets;
	}
}
