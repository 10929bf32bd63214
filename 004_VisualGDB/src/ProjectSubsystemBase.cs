/// <summary>
/// Base of the build subsystems of one project configuration that VisualGDB keeps itself, as the
/// property pages edit them (MSBuildSubsystem: the .vcxproj configuration that MSBuild builds).
/// The subsystem holds its own project context and settings; the base adds nothing of its own
/// that MSBuildSubsystem calls or overrides.
/// </summary>
internal abstract class ProjectSubsystemBase
{
	protected ProjectSubsystemBase()
	{
	}
}
