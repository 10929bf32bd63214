/// <summary>
/// The pending settings of a custom build (CustomProjectBuildSubsystem.CreateState, applied by its
/// ApplyState; ProjectConfiguration.DesignSettings): the test framework chosen for the project, null
/// to keep the project's.
/// </summary>
internal class CustomBuildSettings
{
	public ProjectBuildInfo BuildInfo;
}
