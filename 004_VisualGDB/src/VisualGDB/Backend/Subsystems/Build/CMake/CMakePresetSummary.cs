namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	/// <summary>
	/// What a configure or build command needs to know about the preset it runs: the preset's
	/// name and its binary directory on this computer and on the target. CanReferenceDirectly
	/// tells whether the command can name the preset itself (build commands take build presets
	/// only).
	/// </summary>
	public class CMakePresetSummary
	{
		public string Name;
		public string LocalBuildPresetDirectory;
		public string TargetBuildPresetDirectory;
		public bool CanReferenceDirectly;
	}
}
