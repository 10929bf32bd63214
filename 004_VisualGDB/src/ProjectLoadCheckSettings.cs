/// <summary>
/// What the project-load checks read from the context they run in (IDataSourceContext.Settings):
/// the expander of the index locations they download, on the project's build environment.
/// </summary>
internal class ProjectLoadCheckSettings
{
	public readonly UrlExpander UrlExpander;

	public ProjectLoadCheckSettings(PathSegments project)
	{
		UrlExpander = new UrlExpander(project?.BuildEnv);
	}
}
