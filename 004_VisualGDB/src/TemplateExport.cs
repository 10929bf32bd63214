using VisualGDB.Backend.UserProjectTemplate;

/// <summary>
/// A project template ready to be written (ProjectConfiguration.ExportTemplate): the configuration
/// it comes from, the template that its project subsystem made, the files to pack with it, and the
/// path given to the export. What writes it (the template export window) is not in this build.
/// </summary>
internal class TemplateExport
{
	public readonly ProjectConfiguration Configuration;
	public readonly UserProjectTemplate Template;
	public readonly BuildConfig Files;
	public readonly string Path;

	public TemplateExport(ProjectConfiguration configuration, UserProjectTemplate template, BuildConfig files, string path)
	{
		Configuration = configuration;
		Template = template;
		Files = files;
		Path = path;
	}
}
