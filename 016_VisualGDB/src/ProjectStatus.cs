/// <summary>
/// What kind of project the IDE's startup project is, as ProjectKindDetector finds it: a project
/// with a settings file (StandardGDB is the same kind under the name the startup-project
/// tracking compares with), an Android project, or an Android packaging/platform project of the
/// IDE's own Android support; None when it is none of these.
/// </summary>
public enum ProjectStatus
{
	None,
	VisualGDBProject,
	StandardGDB = VisualGDBProject,
	AndroidProject,
	AndroidPackagingProject,
	AndroidPlatformProject,
}
