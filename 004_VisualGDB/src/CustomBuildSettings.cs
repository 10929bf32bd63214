/// <summary>
/// The pending settings of a custom build (CustomProjectBuildSubsystem.CreateState, applied by its
/// ApplyState; ProjectConfiguration.DesignSettings).
/// </summary>
internal class CustomBuildSettings
{
}
