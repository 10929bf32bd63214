using VisualGDB.Backend.Subsystems;

/// <summary>
/// Base of the debug subsystems whose sessions start GDB themselves from the project's direct
/// debug settings (the program, its arguments, the GDB to use).
/// </summary>
internal abstract class LaunchGDBSessionBase
{
	protected readonly DirectDebugSubsystemSettingsBase LaunchSettings;

	protected LaunchGDBSessionBase(DirectDebugSubsystemSettingsBase settings)
	{
		LaunchSettings = settings;
	}
}
