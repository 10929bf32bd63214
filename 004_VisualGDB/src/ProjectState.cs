/// <summary>
/// The pending changes of a make-based ESP-IDF configuration (EspIdfEnvironmentSubsystem.CreateState),
/// filled by the property pages and applied by EspIdfEnvironmentSubsystem.ApplyState: the edit
/// of the device configuration (sdkconfig), or null when it was not changed.
/// </summary>
internal class ProjectState
{
	public McuMessage a;
}
