namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// A build settings extension that a configuration and a platform entry can both define; the
	/// build subsystem applies all of them, the later ones having the final say.
	/// </summary>
	public class MergeableBuildSubsystemSettingsExtensionBase : BuildSubsystemSettingsExtensionBase
	{
	}
}
