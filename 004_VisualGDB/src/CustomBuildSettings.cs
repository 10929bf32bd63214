/// <summary>
/// The pending settings of a custom build (CustomProjectBuildSubsystem.CreateState, applied by its
/// ApplyState): the build information to hand to the project (null leaves none).
/// </summary>
internal class CustomBuildSettings
{
	public ProjectBuildInfo BuildInfo;
}
